/*
 * Renders the adapted control through a writer that rewrites its form action attribute.
 */
using System.Web.UI;
using System.Web.UI.Adapters;

namespace Zalratec.AspNet.Bridge
{
	public class FormRewriterControlAdapter : ControlAdapter
	{
		protected override void Render(HtmlTextWriter writer)
		{
			base.Render(new RewriteFormHtmlTextWriter(writer));
		}
	}
}
