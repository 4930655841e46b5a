using System;
using System.Web;
using System.Web.UI;

using Zalratec.Core;

namespace Zalratec.AspNet.Bridge
{
	public class Master : MasterPage
	{
		protected void Page_Load(object sender, EventArgs e)
		{
		}

		private string _itemLocation;

		/// <summary>
		/// Determines the item location and prepares the shared render engine.
		/// </summary>
		/// <param name="e"></param>
		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);

			// Sources are tried in order: the transfer context, then the posted "_cmsItem" field,
			// then the cookie. The first non-null value wins.
			if (ItemLocation == null)
			{
				// look at transfer context
				if (Context.Items["TransferContext"] is TransferContext tc)
				{
					ItemLocation = tc.OriginItem.Number.ToString();
				}
			}

			if (ItemLocation == null && Request.HttpMethod.Equals("post", StringComparison.OrdinalIgnoreCase))
			{
				ItemLocation = Request.Form["_cmsItem"];
			}

			if (ItemLocation == null)
			{
				// read from cookie, if present
				HttpCookie cookie = Context.Request.Cookies.Get("_cmsitem");

				if (cookie != null)
				{
					ItemLocation = cookie.Value;
				}
			}

			// Storing the locator makes Region.GetLocation(null) return it, and creating the
			// engine here lets every region on the page share it.
			if (!string.IsNullOrEmpty(ItemLocation))
			{
				// prepare shared engine
				Context.Items["_cmslocation"] = new Locator(ItemLocation);

				RenderEngine engine = Region.GetEngine(Page, null);

				Context.Items["_renderContext"] = engine.Context;
			}
		}

		/// <summary>
		/// Gets the context used to render this page.
		/// </summary>
		/// <value>The context.</value>
		public RenderContext RenderContext => Context.Items["_renderContext"] as RenderContext;

		/// <summary>
		/// The current Item Location.
		/// </summary>
		/// <value></value>
		public string ItemLocation
		{
			get => _itemLocation;
			set => _itemLocation = value;
		}

		/// <summary>
		/// Stores the item location in a hidden form field or, without a form, in a cookie.
		/// </summary>
		protected override void CreateChildControls()
		{
			// The value is written back so the next postback or request can recover it in OnInit.
			if (Page.Form != null)
			{
				Page.ClientScript.RegisterHiddenField("_cmsItem", ItemLocation);
			}
			else
			{
				HttpCookie cookie = new HttpCookie("_cmsItem", ItemLocation);

				Factory.SetCookieDefaults(cookie);

				Context.Response.Cookies.Set(cookie);
			}
		}
	}
}
