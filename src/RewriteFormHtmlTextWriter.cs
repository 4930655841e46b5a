/*
 * Writes HTML through the wrapped writer, but replaces the first action attribute in each request
 * with the raw request URL. When a TransferContext is stored for the request, the transfer
 * location is used instead.
 */
using System.IO;
using System.Web;
using System.Web.UI;
using Zalratec.Base;
using Zalratec.Core;
using Zalratec.Web;

namespace Zalratec.AspNet.Bridge
{
	public class RewriteFormHtmlTextWriter : HtmlTextWriter
	{
		public RewriteFormHtmlTextWriter(HtmlTextWriter writer) : base(writer)
		{
			this.InnerWriter = writer.InnerWriter;
		}

		public RewriteFormHtmlTextWriter(TextWriter writer) : base(writer)
		{
			this.InnerWriter = writer;
		}

		public override void WriteAttribute(string name, string value, bool fEncode)
		{
			if (name == "action")
			{
				HttpContext	httpContext = HttpContext.Current;

				if (httpContext.Items["ActionAlreadyWritten"] == null)
				{
					value = httpContext.Request.RawUrl;

					TransferContext	transferContext = httpContext.Items["TransferContext"] as TransferContext;

					if (transferContext != null)
						value = transferContext.Location.ToString(false);

					// The flag lives in HttpContext.Items, so any later action attribute in the
					// same request keeps its own value.
					httpContext.Items["ActionAlreadyWritten"] = true;
				}
			}
			base.WriteAttribute(name, value, fEncode);
		}
	}
}
