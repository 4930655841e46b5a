/*
 * Serves content requests by mapping each ASP.NET request onto the content engine, and also serves
 * embedded resource files. Handler.HandleRequest waits for site startup and holds a read lock on
 * the site. It binds a UserContext matching the ASP.NET user through SetCurrentUser, then renders
 * through an engine whose event handlers set cache headers, record timing and perform server
 * transfers. A failure is either rethrown for IIS to show or turned into a redirect or a written
 * error page. ResourceHandler cuts the URL down to the part after /res/ and writes the matching
 * resource bytes.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Web;
using System.Web.Security;
using Microsoft.Win32;
using Zalratec.Base;
using Zalratec.Core;
using Zalratec.Runtime;
using Zalratec.Security;
using Zalratec.Tools;
using Zalratec.Web;
using Res = Zalratec.Resources.CoolSkin.Resource;
using Err = Zalratec.Base.Err;

namespace Zalratec.AspNet.Bridge
{
	public class Handler : BaseHttpHandler
	{
		/// <summary>
		/// Set only when a render finishes without cancellation or error. It is not assigned when
		/// HandleRequest leaves through an exception.
		/// </summary>
		bool		renderCompleted;

		public bool RenderCompleted
		{
			get { return renderCompleted; }
		}

		public override void SetResponseCachePolicy(HttpCachePolicy cache) {}

		public override void HandleRequest(HttpContext httpContext)
		{
			// Wait until the site has been initialized
			if (Site.Current == null || (Site.Current.Startup != null && Site.Current.Startup.State == SiteStartupState.NotStarted))
			{
				// A missing site, or one whose startup never began, fails at once without waiting.
				// When the hook recorded a startup exception, that exception becomes the reported
				// cause.
				if (Hook.StartupException != null)
					throw new ZalratecException(Err.Startup, "An error occurred while starting the site: {0}", Hook.StartupException, Hook.StartupException.Message);
				else
					throw new ZalratecException(Err.SiteNotLoaded, "Site not loaded.");
			}
			// Polls every 100 ms with no time limit. The Failed check below is meaningful only
			// after this loop exits.
			while (Site.Current.Startup.State == SiteStartupState.Initializing)
				Thread.Sleep(100);
			
			if (HostingEnvironment.IsConnected())
			{
				// true.Equals matches only a boxed boolean true. When it matches, each request is
				// held for one extra second.
				if (true.Equals(HostingEnvironment.GetValue("EmulateLowBandWidth")))
				{
					Thread.Sleep(1000);
				}
			}

			if (Site.Current.Startup.State == SiteStartupState.Failed)
				throw new ZalratecException(Err.Startup, "An error occurred while starting the site: {0}", Site.Current.Startup.StartupException, Site.Current.Startup.StartupException.Message);

			// The read access covers the whole render and the error handling. The using block
			// releases it even when an exception escapes.
			using (SiteAccess.AcquireAccess(SiteAccessType.Read))
			{
				try
				{
					// Set the current user for this request
					if (UserContext.Current == null)
						SetCurrentUser();
					UserContext user = UserContext.Current;
					if (user == null)
						throw new SecurityException("Unable to set the current UserContext.");

					// Make sure the current user is the same as the one that logged in at ASP.NET
					// (this should only change for IIS installations)
					if (httpContext.User == null && !user.UserProfile.User.IsGuestUser)
						throw new SecurityException("The current UserContext doesn't match the one that should be set.");
					// An empty identity name skips this check, like anonymous access. Otherwise a
					// profile user that differs from the ASP.NET identity raises a
					// SecurityException, which the general catch below turns into an error
					// response.
					if (httpContext.User != null && httpContext.User.Identity.Name != "" && !user.UserProfile.User.EqualsIdentity(httpContext.User.Identity))
						throw new SecurityException("The current UserContext doesn't match the one that should be set.");

					// Render the content requested
					AspNetCmsRequest request = new AspNetCmsRequest(httpContext, Site.Current);
					using (RenderEngine engine = Site.Current.Channels.CreateRenderEngine(request))
					{
						// A null engine means no channel matches the request location.
						if (engine == null)
							throw new ZalratecException(Err.CouldNotMapLocationToChannel, "The request to the following URL could not be mapped to a channel: {0}", request.Location.ToString(true));

						// Subscribe to events
						engine.BeforeExecute += new RenderEngineEventHandler(engine_BeforeExecute);
						engine.AfterExecute += new RenderEngineEventHandler(engine_AfterExecute);
						engine.EndRender += new RenderEngineEventHandler(engine_EndRender);

						// Setup the response object
						engine.Response = new AspNetCmsResponse(request, httpContext);

						// Render...
						engine.Render();

						renderCompleted = !engine.IsCancelled && engine.LastError == null;
					}
				}
				catch (ThreadAbortException ex)
				{	// Handle Thread.Abort
					// An abort whose state is HttpApplication's CancelModuleException is rethrown.
					// Any other abort gets no further handling in this block.
					object state = ex.ExceptionState;
					if (state != null && state.ToString() == "System.Web.HttpApplication+CancelModuleException")
						throw;
				}
				catch (Exception ex)
				{
					int				statusCode;
					string			statusDescription;
					// Maps the exception to a status code and description. The code is tested for
					// > 0 below, so zero means there is no status to apply.
					ZalratecException.GetStatus(ex, out statusCode, out statusDescription);

					// As above, only a boxed boolean true suppresses custom errors; a string value
					// such as "true" does not.
					if (!CustomErrors.HandleErrors || true.Equals(HostingEnvironment.GetValue("SuppressCustomErrors")))
					{	// Allow IIS to render the error page
						if (statusCode > 0 && HttpContext.Current != null)
						{
							HttpContext.Current.Response.StatusCode = statusCode;
							HttpContext.Current.Response.StatusDescription = statusDescription;
						}
						throw;
					}
					else
					{	// Serve an custom error page

						// Extract the friendly path to the item that could not be found
						string	path = null;
						if (ex is ItemNotFoundException)
							path = ((ItemNotFoundException) ex).Path;
						// For example, an ItemNotFoundException with a Path reports that path. Any
						// other exception, or a null Path, falls back to the full request URL.
						path = path ?? httpContext.Request.Url.ToString();

						// Get an error page, either from the error configuration, or: Render a custom error page
						bool	isPartialEditEnabled = false;
						Locator redirectUrl = null;
						// The error configuration is consulted only after startup has completed,
						// because mapping the path uses the site's channels.
						if (Site.Current != null && Site.Current.Startup.State == SiteStartupState.Complete)
						{
							Channel				channel = null;
							string				number = null;
							bool alldomains = false;
							// Map can set channel by itself. When it returns an item reference,
							// that item's channel and number replace it before being passed to the
							// error configuration.
							ItemRef				href = Site.Current.Channels.Map(path, false, out alldomains, out channel);
							if (href != null)
							{
								channel = href.Channel;
								number = href.Number.ToString();
							}
							redirectUrl = CustomErrors.GetRedirectUrl(httpContext.Request.IsLocal, statusCode, channel, number, path, out isPartialEditEnabled);
						}

						// A configured redirect takes precedence. Otherwise an error page is
						// written only while output is still buffered, because status and headers
						// cannot change once output has been sent. If neither applies, nothing
						// more is written.
						if (redirectUrl != null)
						{
							httpContext.Response.Redirect(redirectUrl.ToString(true));
						}
						else if (httpContext.Response.BufferOutput)
						{
							// Produces a line such as "404 Not Found" from the mapped code and
							// description.
							httpContext.Response.Status = statusCode + " " + statusDescription;
							httpContext.Response.ContentType = "text/html";
							httpContext.Response.Write(CustomErrors.FormatException(ex, httpContext.Request.IsLocal, null, isPartialEditEnabled));
						}
					}
				}
			}
		}

		void engine_AfterExecute(object sender, RenderEngineEventArgs e)
		{
			// For a cacheable response, TryToEndWithNotModified may end the request early.
			// Otherwise this copies last-modified and no-store settings into the ASP.NET cache
			// policy, and the engine's headers into ResponseInfo.Current.
			HttpContext httpContext = HttpContext.Current;

			// If the item is cacheable, check whether we have an action request
			if (e.RenderEngine.Response.Cacheable)
				ResponseInfo.TryToEndWithNotModified(httpContext, e.RenderEngine.Response.LastModified, e.RenderEngine.Response.MaxAge);

			// Set response headers
			DateTime lastModified = e.RenderEngine.Response.LastModified;
			// A future timestamp is clamped; for example, a value one hour ahead is sent as the
			// current UTC time.
			if (lastModified.ToUniversalTime() > DateTime.UtcNow)
				lastModified = DateTime.UtcNow;
			httpContext.Response.Cache.SetLastModified(lastModified);
			if (!e.RenderEngine.Response.Cacheable)
				httpContext.Response.Cache.SetNoStore();

			// Copy headers and other info, and store them in the global ResponseInfo
			if (ResponseInfo.Current != null)
				e.RenderEngine.Response.CopyTo(ResponseInfo.Current);
		}

		void engine_BeforeExecute(object sender, RenderEngineEventArgs e)
		{
			// Hooked on each render context, so a transfer requested during rendering reaches
			// TransferRequest below.
			e.RenderEngine.Context.TransferRequest += new EventHandler(TransferRequest);
		}

		void engine_EndRender(object sender, RenderEngineEventArgs e)
		{
			HttpContext httpContext = HttpContext.Current;
			// Kept in HttpContext.Items for the rest of this request.
			httpContext.Items["UserId"] = e.RenderEngine.Request.UserProfile.User.Id;
			httpContext.Items["RenderTimeInMs"] = e.RenderEngine.ElapsedMilliseconds;
		}

		void TransferRequest(object sender, EventArgs e)
		{
			HttpContext	httpContext = HttpContext.Current;
			// The cast requires the sender to be a RenderContext whose Response is a ResponseInfo.
			// A null transfer location leaves the request as it is.
			string		requestPath = ((ResponseInfo) ((RenderContext) sender).Response).Metadata.TransferLocation;

			if (requestPath != null)
				httpContext.Server.Transfer(requestPath);
		}

		void SetClientCaching(HttpContext context, DateTime lastModified)
		{
			TimeSpan		maxAge = new TimeSpan(7, 0, 0, 0);

			context.Response.Cache.GetType().GetMethod("Reset", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(context.Response.Cache, null);
			context.Response.Cache.GetType().GetField("_cacheability", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(context.Response.Cache, HttpCacheability.Public);
			context.Response.Cache.GetType().GetField("_maxAge", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(context.Response.Cache, maxAge);
			context.Response.Cache.GetType().GetField("_utcExpires", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(context.Response.Cache, DateTime.Now.Add(maxAge));
			context.Response.Cache.SetLastModified(lastModified);
			context.Response.Cache.SetETag(lastModified.Ticks.ToString());
			context.Response.Cache.SetSlidingExpiration(true);
		}

		public override bool ValidateParameters(HttpContext context)
		{
			return true;
		}

		/// <summary>
		/// Sets UserContext.Current from HttpContext.User. An anonymous or unnamed user becomes the
		/// guest. A name that Membership does not know gets its forms cookie overwritten and
		/// becomes the guest. A known member gets a new profile, with no security applied.
		/// </summary>
		internal static void SetCurrentUser()
		{
			HttpContext httpContext = HttpContext.Current;
			if (httpContext.User == null || String.IsNullOrEmpty(httpContext.User.Identity.Name))
			{	// Note: a null value for User implies anonymous access.
				UserContext.SetGuestUser();
				return;
			}

			// A guest context exists before the membership lookup runs.
			if (UserContext.Current == null)
				UserContext.SetGuestUser();

			IUser user = (IUser) System.Web.Security.Membership.GetUser(httpContext.User.Identity.Name);
			if (user == null)
			{	// User doesn't exist in our database -- log out
				if (httpContext.User.Identity is FormsIdentity)
				{
					FormsAuthentication.Initialize();
					string data = String.Empty;
					// The replacement ticket has an empty name and an expiry 30 minutes in the
					// past. The browser's forms cookie is therefore overwritten with one that no
					// longer authenticates.
					FormsAuthenticationTicket newTicket = new FormsAuthenticationTicket(1, "", DateTime.Now, DateTime.Now.AddMinutes(-30.0), false, data, FormsAuthentication.FormsCookiePath);
					HttpCookie cookie = new HttpCookie(FormsAuthentication.FormsCookieName, FormsAuthentication.Encrypt(newTicket));
					Factory.SetCookieDefaults(cookie);
					httpContext.Response.Cookies.Add(cookie);
				}
				UserContext.SetGuestUser();
				// With User null, the identity check in HandleRequest accepts the guest context.
				httpContext.User = null;
			}
			else
			{	// User does exist: update user profile, but don't apply security
				UserContext.SetCurrent(new UserContext(new UserProfile(user)));
			}
		}
	}

	public class ResourceHandler : BaseHttpHandler
	{
		/// <summary>
		/// The browser may cache resources privately for seven days.
		/// </summary>
		public override void SetResponseCachePolicy(HttpCachePolicy cache)
		{
			if (cache == null) throw new ArgumentNullException("cache");

			cache.SetCacheability(HttpCacheability.Private);
			cache.SetExpires(DateTime.Now.AddDays(7));
		}

		HttpContext context;
		public override void HandleRequest(HttpContext context)
		{
			// A FileNotFoundException, including the one from the /res/ check, is answered with
			// 404 and its message. Any other exception gets a plain 500.
			try
			{
				this.context = context;
				string path = context.Request.Url.PathAndQuery;
				// Example: /app/res/img/logo.gif?v=3.0 finds /res/, and skipping its five
				// characters leaves img/logo.gif?v=3.0. The query is cut off below, giving
				// img/logo.gif.
				int r = path.IndexOf("/res/", StringComparison.OrdinalIgnoreCase);
				if (r == -1)
					throw new FileNotFoundException("Resource not found: " + path);

				// strip through /res/
				path = path.Substring(r + 5);

				// strip version number, ie '?v=3.0'
				r = path.IndexOf("?");
				// A ? at index 0 is not cut off, so the path is looked up unchanged.
				if (r > 0)
					path = path.Substring(0, r);

				Stream outputStream = context.Response.OutputStream;
				byte[] data = Res.LoadBytes(path);

				context.Response.ContentType = Utility.GetMimeTypeFromFileName(path);
				outputStream.Write(data, 0, data.Length);
			}
			catch (FileNotFoundException ex)
			{
				context.Response.Status = "404 File Not Found";
				context.Response.Write(ex.Message);
			}
			catch (Exception)
			{
				context.Response.Status = "500 Internal Error";
				context.Response.Write("Internal Error");
			}
		}

		Zalratec.Tools.Resource GetResource()
		{
			if(HttpContext.Current.Application["__resource"]==null)
			{
				string resFilter = @"SixCoolBlueSkin.resdata";
				RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\Zalratec Software\Zalratec\ResFilters",false);
				if(key!=null)
					resFilter = key.GetValue("*/res/*",resFilter).ToString();
				
				HttpContext.Current.Application.Lock();
				HttpContext.Current.Application["__resource"] = new Zalratec.Tools.Resource(resFilter);
				HttpContext.Current.Application.UnLock();
			}

			return  (HttpContext.Current.Application["__resource"]) as Zalratec.Tools.Resource;
		}

		string GetRelativePath(Uri baseUrl, Uri uri)
		{
			return HttpUtility.UrlDecode(baseUrl.MakeRelativeUri(uri).ToString()).Replace("/", "\\");
		}

		public override bool ValidateParameters(HttpContext context)
		{
			return true;
		}
	}
}
