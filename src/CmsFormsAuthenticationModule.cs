/*
 * Runs the framework's FormsAuthenticationModule cookie handling on this application's requests,
 * except in the manager app domain. Init creates the inner module and initialises it against a
 * throwaway HttpApplication, so it does not attach its own handlers to the real one. Init then
 * finds the module's non-public OnEnter and OnLeave methods by reflection. The real
 * AuthenticateRequest and EndRequest events are routed to those two methods, so Init must complete
 * before either handler fires.
 */
using System;
using System.Reflection;
using System.Web;
using System.Web.Security;
using Zalratec.Base;

namespace Zalratec.AspNet.Bridge
{
	public class CmsFormsAuthenticationModule : IHttpModule
	{
		/// <summary>
		/// Inner module that does the ticket work. Init sets it and Dispose clears it, so a second
		/// Dispose call does nothing.
		/// </summary>
		internal		FormsAuthenticationModule	module;
		MethodInfo		onEnter, onLeave;

		private const string EnableFormsAuthServerVariableName = "FormsAuth_Enable";

		#region IHttpModule Members

		public void Dispose()
		{
			if (module != null)
			{
				module.Dispose();
				module = null;
				GC.SuppressFinalize(this);
			}
		}
  
		public void Init(HttpApplication app)
		{
			module = new FormsAuthenticationModule();

			try
			{
				using (HttpApplication appDummy = new HttpApplication())
				{
					module.Init(appDummy);
				}
			}
			catch (Exception)
			{
				// Just in case the module doesn't work in our context, we don't want
				// to depend on this.
			}

			Type type = module.GetType();
			// Both lookups require the exact (object, EventArgs) signature. If either method is
			// missing, Init fails here instead of at the first request.
			onEnter = type.GetMethod("OnEnter", BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] {typeof(object), typeof(EventArgs)}, null);
			onLeave = type.GetMethod("OnLeave", BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] {typeof(object), typeof(EventArgs)}, null);
			if (onEnter == null || onLeave == null)
				throw new Exception("Unable to get all required FormsAuthenticationModule entrypoints using reflection.");

			app.AuthenticateRequest += new EventHandler(OnAuthenticateRequest);
			app.EndRequest += new EventHandler(OnEndRequest);
		}
  
		public void OnAuthenticateRequest(object source, EventArgs e)
		{
			if (!General.IsManagerAppDomain)
				onEnter.Invoke(module, new object[] {source, e});
		}
  
		public void OnEndRequest(object source, EventArgs e)
		{
			if (!General.IsManagerAppDomain)
				onLeave.Invoke(module, new object[] {source, e});
		}

		#endregion
	}
}
