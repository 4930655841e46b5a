/*
 * Handles content requests with session state enabled. While Statistics.Timeout is still -1, it
 * first copies the session timeout into it.
 */
using System.Web;
using System.Web.SessionState;
using Zalratec.Core.Statistics;
using Zalratec.Web;

namespace Zalratec.AspNet.Bridge
{
	public class SessionHandler : Handler, IRequiresSessionState
	{
		public override void HandleRequest(HttpContext context)
		{
			if (Statistics.Timeout == -1 && context.Session != null)
				Statistics.Timeout = context.Session.Timeout;
			base.HandleRequest(context);
		}
	}
}
