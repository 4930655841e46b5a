// Stand-in for the CMS (not part of the bridge): its ASP.NET side — handlers' base, requests and responses
// over HttpContext, error pages, and the page renderer of the virtual path provider.
using System;
using System.Collections;
using System.Diagnostics;
using System.Web;
using System.Web.Caching;
using Zalratec.Base;
using Zalratec.Core;

namespace Zalratec.Web
{
	/// <summary>Helpers for the web host.</summary>
	public static class Utility
	{
		/// <summary>Tells whether ASP.NET compiles files of an extension (without its dot).</summary>
		public static bool IsAspNetFileExtension(string extension)
		{
			return Array.IndexOf(new[] { "aspx", "ascx", "ashx", "asmx" }, (extension ?? "").ToLowerInvariant()) != -1;
		}

		/// <summary>Gets the physical path of the web root.</summary>
		public static string GetRootPath()
		{
			return HttpRuntime.AppDomainAppPath;
		}

		public static string GetMimeTypeFromFileName(string fileName)
		{
			return MimeMapping.GetMimeMapping(fileName);
		}
	}

	/// <summary>Base of the CMS's HTTP handlers.</summary>
	public abstract class BaseHttpHandler : IHttpHandler
	{
		public virtual bool IsReusable => false;

		/// <summary>Answers 400 for invalid parameters; else sets the cache policy and handles the request.</summary>
		public void ProcessRequest(HttpContext context)
		{
			if (!ValidateParameters(context))
			{
				context.Response.StatusCode = 400;
				return;
			}
			SetResponseCachePolicy(context.Response.Cache);
			HandleRequest(context);
		}

		public abstract void HandleRequest(HttpContext context);
		public abstract void SetResponseCachePolicy(HttpCachePolicy cache);
		public abstract bool ValidateParameters(HttpContext context);
	}

	/// <summary>A request for the item at the ASP.NET request's URL.</summary>
	public class AspNetCmsRequest : CmsRequest
	{
		public AspNetCmsRequest(HttpContext context, Site site) : base(new Locator(context.Request.Url))
		{
		}
	}

	/// <summary>A response written to the ASP.NET response, with the item's MIME type.</summary>
	public class AspNetCmsResponse : CmsResponse
	{
		readonly HttpContext context;

		public AspNetCmsResponse(CmsRequest request, HttpContext context) : base(request)
		{
			this.context = context;
		}

		internal protected override void Flush()
		{
			context.Response.ContentType = ContentType;
			context.Response.Write(ToString());
		}
	}

	/// <summary>The site's error pages.</summary>
	public static class CustomErrors
	{
		/// <summary>Gets whether the CMS serves its own error pages (site setting customerrors.enabled, on by default).</summary>
		public static bool HandleErrors => Site.Current?.Settings?.GetBooleanValue("", "customerrors.enabled", true) ?? true;

		/// <summary>Gets the channel's error page for 404, else null.</summary>
		public static Locator GetRedirectUrl(bool isLocal, int statusCode, Channel channel, string number, string path, out bool isPartialEditEnabled)
		{
			isPartialEditEnabled = false;
			return statusCode == 404 && channel?.ErrorPage != null ? new Locator(channel.ErrorPage.Value) : null;
		}

		/// <summary>Formats an error as an HTML page.</summary>
		public static string FormatException(Exception ex, bool isLocal, string title, bool isPartialEditEnabled)
		{
			ZalratecException.GetStatus(ex, out int statusCode, out string statusDescription);
			return "<!DOCTYPE html>\n<html>\n<head><title>" + statusCode + " " + statusDescription + "</title></head>\n<body>\n<h1>"
				+ HttpUtility.HtmlEncode(title ?? statusDescription) + "</h1>\n<p>" + HttpUtility.HtmlEncode(ex.Message) + "</p>\n</body>\n</html>";
		}
	}

	/// <summary>The log of HTTP errors.</summary>
	public static class HttpErrors
	{
		/// <summary>Logs the current request as not found.</summary>
		public static void Log404()
		{
			Trace.TraceWarning("404 Not Found: " + HttpContext.Current?.Request.RawUrl);
		}
	}

	public enum RequestMode
	{
		View
	}

	/// <summary>A page rendered from an item.</summary>
	public interface IWebPage
	{
		object Data { get; }
		void Execute();
	}

	/// <summary>Renders an item's content for the virtual path provider.</summary>
	public class WebPage : IWebPage
	{
		readonly Locator location;
		readonly RenderSettings settings;

		public WebPage(Locator location, RenderSettings settings, RequestMode mode)
		{
			this.location = location;
			this.settings = settings;
		}

		public object Data { get; private set; }

		/// <summary>Renders the item; errors come wrapped in a RuntimeException.</summary>
		public void Execute()
		{
			try
			{
				SimpleCmsRequest request = new SimpleCmsRequest(location) { IsInternal = true, UserProfile = settings.UserProfile };
				RenderEngine engine = new RenderEngine(location.ItemReference?.Channel, request, settings);
				engine.Response = new CmsResponse(request);
				engine.Render();
				Data = engine.Response.ToString();
			}
			catch (ZalratecException ex)
			{
				throw new RuntimeException(ex);
			}
		}
	}

	/// <summary>A cache dependency on an item; items change here only with site.xml, which unloads the application.</summary>
	public class CmsWebCacheDependency : CacheDependency
	{
		public CmsWebCacheDependency(int itemNumber)
		{
		}
	}
}

namespace Zalratec.Web.AspNet
{
	/// <summary>Keeps the CMS's per-request state in HttpContext.Items.</summary>
	public class HttpStateContextProvider : IStateContextProvider
	{
		public IDictionary Items => HttpContext.Current?.Items;
	}

	/// <summary>A bridge that hosts ASP.NET inside the CMS's test host; none here.</summary>
	public class AspNetHostedRuntime
	{
		public static AspNetHostedRuntime CurrentHost { get; set; }

		public virtual void ApplicationStart(HttpApplication application)
		{
		}
	}
}
