using System;
using System.Security.Authentication;
using System.Web;
using System.Web.UI;

using Zalratec.Core;
using Zalratec.Security;

namespace Zalratec.AspNet.Bridge
{
	/// <summary>
	/// Base class for CmsPages, which are aspx pages that can be rendered as Cms Items from within the CMS "filesystem".
	/// </summary>
	public class CmsPage : Page
	{
		/// <summary>
		/// -1 means no item id is known; OnInit and the Item getter both test against it.
		/// </summary>
		private int cmsItemId = -1;
		private CmsItem item;
		private ItemRef _itemRef;

		/// <summary>
		/// Handles the event raised after this composition is initialized.
		/// </summary>
		/// <param name="e">An EventArgs that contains the event data.</param>
		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);

			// A subclass or markup may already have set the id. The "cmsitem" query value is read
			// only when it has not.
			if (CmsItemId == -1)
			{
				// no item id set yet, so check for querystring data

				if (Int32.TryParse(Context.Request["cmsitem"], out int i))
				{
					CmsItemId = i;
				}

				if (CmsItemId != -1)
				{
					_itemRef = new ItemRef(CmsItemId);
				}
			}
		}

		/// <summary>
		/// Gets the cms item associated with this page.
		/// </summary>
		/// <value></value>
		public CmsItem Item
		{
			get
			{
				if (item == null && CmsItemId != -1)
				{
					// This replaces the reference made in OnInit with one bound to the default
					// channel, so CmsItemReference can change after Item is first read.
					_itemRef = new ItemRef(Zalratec.Core.Site.Current.Channels.DefaultChannel, CmsItemId);

					item = Zalratec.Core.Site.Current.Cms.LoadItem(_itemRef);
				}

				return item;
			}
		}

		/// <summary>
		/// Gets the reference to the Cms item relating to this page.
		/// </summary>
		/// <value>The cms item reference.</value>
		public ItemRef CmsItemReference => _itemRef;

		/// <summary>Gets or sets the cms item id.</summary>
		/// <value>The cms item id.</value>
		public int CmsItemId
		{
			get { return cmsItemId; }

			set {
				cmsItemId = value;
			}
		}

		/// <summary>
		/// Renders the given SXML string as a CmsRequest.
		/// </summary>
		/// <param name="sxmlString">The SXML to render.</param>
		/// <param name="itemContext">The item to use as context for macro expansion (or <c>null</c>).</param>
		/// <returns>A CmsResponse.</returns>
		static public CmsResponse RenderSXML(string sxmlString, Locator itemContext)
		{
			if (itemContext == null)
			{
				// With no context, macros expand against the root item of the default channel.
				itemContext = new Locator(Zalratec.Core.Site.Current.Channels.DefaultChannel.RootNumber);
			}

			SimpleCmsRequest request = new SimpleCmsRequest(itemContext);
			RenderSettings settings = new RenderSettings();

			request.MetaData["X-Requested-By"] = "ASP.NET";
			using RenderEngine engine = new RenderEngine(Zalratec.Core.Site.Current.Channels.DefaultChannel, request, settings);

			// The handler runs after the item data is loaded, so the given SXML becomes the
			// template used for this render.
			engine.AfterItemDataLoad += delegate (object sender, RenderEngineEventArgs e) {
				e.RenderEngine.Settings.RenderTemplate = RenderTemplate.Create(sxmlString);
			};

			engine.Render();

			return engine.Response;
		}
	}
}
