/*
 * Server control that points the request's content location at its Url when rendered. It falls
 * back to the id query value when Url is unset or "/", and keeps the render context from Region in
 * HttpContext.Items. It writes no markup itself.
 */
using System;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;
using Zalratec.Core;

namespace Zalratec.AspNet.Bridge
{
	[ToolboxData("<{0}:item runat=\"server\"></{0}:item>")]
	public class Item : WebControl
	{
        public Item() { }

		string _url;

		[Category("Appearance"), DefaultValue("/")]
		public string Url
		{
			get { return _url; }
			set { _url = value; }
		}

		protected override void Render(HtmlTextWriter output)
		{
			if (Zalratec.Core.Site.Current == null)
				throw new ArgumentNullException("No current site");

			if (Url == null || Url == "/")
				Url = this.Context.Request.QueryString["id"];

			if (Url != null)
			{
				this.Context.Items["_cmslocation"] = new Locator(Url);
				RenderEngine engine = Region.GetEngine(this.Page, null);
				this.Context.Items["_renderContext"] = engine.Context;
			}
		}
	}
}
