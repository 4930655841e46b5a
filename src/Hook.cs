/*
 * An ASP.NET HTTP module that opens one shared site object and then routes requests through the
 * pipeline events. On BeginRequest it restarts a site that failed for a file- or upgrade-related
 * reason. It also applies configured rewrite redirects, maps friendly URLs to item or prefixed
 * internal paths, and publishes a ResponseInfo. AuthorizeRequest sets the user, handles single
 * sign-on token posts and may send a 301 to the item's friendly URL, using the URI that
 * BeginRequest put into HttpContext.Items. PostMapRequestHandler picks a session handler or checks
 * a static file, and EndRequest stores learned session modes and rewrites login redirects.
 */
using System;
using System.Net;
using System.Web;
using System.IO;
using System.Text;
using Zalratec.Web;
using System.Collections.Generic;
using Zalratec.Core;
using Zalratec.Core.Assets.Configuration;
using Zalratec.Tools;
using System.Threading;
using Zalratec.Base;
using System.Web.SessionState;
using Zalratec.Security;
using System.Xml;
using System.Collections.Specialized;
using System.Web.Security;
using System.Security.Principal;
using System.Reflection;
using System.Web.Hosting;
using System.Diagnostics;
using HostingEnvironment = System.Web.Hosting.HostingEnvironment;

namespace Zalratec.AspNet.Bridge
{
    /// <summary>
    /// ASP.NET may create several instances of this module, one per HttpApplication instance, so
    /// per-request data lives in HttpContext.Current and anything shared between instances lives in
    /// static fields guarded by syncRoot.
    /// </summary>
    public class Hook : IHttpModule
    {
        const string DefaultDocumentReference = "";
        /// <summary>
        /// Application-state key under which StartSite stores the opened Site and StopSite disposes
        /// and removes it.
        /// </summary>
        const string SITE_KEY = "__site";
        /// <summary>
        /// Serializes site startup, the restart check in BeginRequest and writes to defaultLoginUrl
        /// across every module instance in the AppDomain.
        /// </summary>
        static object syncRoot = new object();
        /// <summary>
        /// Login URL taken from FormsAuthentication.LoginUrl; it stays null while no forms
        /// authentication module is found, and IsFormsLoginPage then returns false for every
        /// location.
        /// </summary>
        static string defaultLoginUrl = null;
        /// <summary>
        /// Stays 0 until the first unhandled exception is reported; Interlocked.Exchange sets it to
        /// 1 so that only that first exception reaches the event log.
        /// </summary>
        static int _unhandledExceptionCount;
        /// <summary>
        /// Computed once per AppDomain from the machine name; when true, BeginRequest does not
        /// throw for a missing or failed site and lets the request continue.
        /// </summary>
        static bool isBuildServer = Environment.MachineName.Equals("build-host.example", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Exception from the last failed StartSite attempt, reset to null after a successful one;
        /// BeginRequest reports it in preference to the site's own startup exception.
        /// </summary>
        static Exception startupException;

        /// <summary>
        /// Runs before any other member of the type is used, so the state context provider is in
        /// place before the first Init or request handler reads state.
        /// </summary>
        static Hook()
        {
            StateContext.ContextProvider = new Web.AspNet.HttpStateContextProvider();
        }

        /// <summary>
        /// Read-only access for other types in the assembly to the exception recorded by the last
        /// failed StartSite.
        /// </summary>
        internal static Exception StartupException
        {
            [System.Diagnostics.DebuggerStepThrough] get { return Hook.startupException; }
        }

        /// <summary>
        /// The steps run in order: the site is started before the path provider and any hosting
        /// bridge are told about the application, and the pipeline handlers are attached last. An
        /// exception anywhere in the try block is written to the event log and not rethrown, so
        /// this application instance may then run with only some or none of its handlers attached.
        /// </summary>
        public void Init(HttpApplication context)
        {
            try
            {
                // Försäkra oss om att vi endast körs i IIS
                if (General.IsManagerAppDomain)
                    return;

                // StartSite only opens a site while Site.Current is null, so Init on a later
                // application instance finds the site open and does not start another.
                StartSite();

                // Lägg till vår VirtualPathProvider
                HostingEnvironment.RegisterVirtualPathProvider(new CmsPathProvider(context));

                // Notifiera eventuell bro för ASP.NET hosting
                if (Web.AspNet.AspNetHostedRuntime.CurrentHost != null)
                {
                    // The hosting bridge, when one is registered, is notified after the site is
                    // open and the virtual path provider is in place.
                    Web.AspNet.AspNetHostedRuntime.CurrentHost.ApplicationStart(context);
                }

                context.BeginRequest += application_BeginRequest;
                // Both AuthorizeRequest handlers run in the order added: first the user is set and
                // friendly-URL enforcement is checked, then single sign-on may authenticate the
                // request and set the user again.
                context.AuthorizeRequest += new EventHandler(context_AuthorizeRequest);
                context.AuthorizeRequest += new EventHandler(context_AuthorizeRequest_SingleSignOn);
                context.PostMapRequestHandler += new EventHandler(context_PostMapRequestHandler);
                context.EndRequest += application_EndRequest;

                // Session start and end keep the site's session count current; they are only
                // hooked when the session module is registered under the name "Session".
                SessionStateModule ssm = context.Modules["Session"] as SessionStateModule;
                if (ssm != null)
                {
                    ssm.Start += new EventHandler(ssm_Start);
                    ssm.End += new EventHandler(ssm_End);
                }

                // GetDefaultLoginUrl repeats this lookup itself, so the test here only skips the
                // call when no forms authentication module is configured.
                FormsAuthenticationModule fam = GetFormsAuthenticationModule(context);
                if (fam != null)
                    GetDefaultLoginUrl(context);
            }
            catch (Exception ex)
            {
                // No rethrow: the error is only logged, and application startup carries on.
                EventLog.WriteEntry("Zalratec", "Init error in Hook http module: " + ex.ToString(), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Finishes the friendly-URL enforcement started in BeginRequest, which stores the
        /// pre-rewrite URI in Items only when it resolved an item. Running at AuthorizeRequest,
        /// after SetCurrentUser, lets CheckEnforceFriendlyUrl check access for the real user rather
        /// than the guest set at BeginRequest. The Items entry is removed afterwards so the check
        /// happens once per request.
        /// </summary>
        private void context_AuthorizeRequest(object sender, EventArgs e)
        {
            Handler.SetCurrentUser();

            Uri oldUri = HttpContext.Current.Items["enforcefriendlyurl.olduri"] as Uri;
            // The current URL may already be the rewritten one from BeginRequest, which is where
            // the item reference is read from.
            Locator locator = new Locator(HttpContext.Current.Request.Url);

            if (oldUri != null && locator.ItemReference != null && locator.ItemReference.Number > 0)
            {
                // The item info may be null for an unknown number; CheckEnforceFriendlyUrl tests
                // FriendlyName through a null-conditional before using it.
                ItemInfo itemInfo = Site.Current.Cms.GetItemInfoByNumber(locator.ItemReference.Number);
                CheckEnforceFriendlyUrl(HttpContext.Current, oldUri, locator, itemInfo);
                HttpContext.Current.Items.Remove("enforcefriendlyurl.olduri");
            }
        }

        /// <summary>
        /// Returns the real FormsAuthenticationModule whether it is registered directly or wrapped
        /// in CmsFormsAuthenticationModule, whose inner module is read from its module field; a
        /// missing module or any other type under that name gives null.
        /// </summary>
        FormsAuthenticationModule GetFormsAuthenticationModule(HttpApplication context)
        {
            var mod = context.Modules["FormsAuthentication"];
            if (mod == null)
                return null;
            
            if (mod is FormsAuthenticationModule)
                return (FormsAuthenticationModule)mod;

            if (mod is CmsFormsAuthenticationModule)
                return ((CmsFormsAuthenticationModule)mod).module;

            return null;
        }

        /// <summary>
        /// Caches FormsAuthentication.LoginUrl in the static field under syncRoot.
        /// GetFormsAuthenticationModule already unwraps the wrapper module, so any non-null result
        /// passes the type test and the URL is stored.
        /// </summary>
        void GetDefaultLoginUrl(HttpApplication app)
        {
            var mod = GetFormsAuthenticationModule(app);
            // If no authentication module avaliable, do nothing.
            if (mod == null) return;
            lock (syncRoot)
            {
                if (mod is FormsAuthenticationModule)
                    defaultLoginUrl = FormsAuthentication.LoginUrl;
            }
        }

        /// <summary>
        /// A session start is counted only while the site is in the Open state; a missing site or
        /// any other state leaves the count unchanged.
        /// </summary>
        void ssm_Start(object sender, EventArgs e)
        {
            Site site = Site.Current;
            if (site != null && site.Startup.State == SiteStartupState.Open)
                site.Sessions.Add();
        }

        /// <summary>
        /// Mirrors ssm_Start: a session end lowers the count only while the site is Open.
        /// </summary>
        void ssm_End(object sender, EventArgs e)
        {
            Site site = Site.Current;
            if (site != null && site.Startup.State == SiteStartupState.Open)
                site.Sessions.Remove();
        }

        public void Dispose() { }

        /// <summary>
        /// True only for a Failed site whose reason is a database upgrade or one of the two
        /// file-change reasons; a site that failed for any other reason is never restarted by
        /// BeginRequest.
        /// </summary>
        bool MustRestartSite()
        {
            Site site = Site.Current;
            return (site != null && site.Startup.State == SiteStartupState.Failed
                && (site.Startup.StartupFailReason == SiteStartupFailReason.DatabaseUpgrade
                || site.Startup.StartupFailReason == SiteStartupFailReason.FilesChanged
                || site.Startup.StartupFailReason == SiteStartupFailReason.FilesChangedButNoUpgrade));
        }

        /// <summary>
        /// Runs first for every request: restarts or rejects a broken site, honors rewrite rules,
        /// maps friendly URLs to internal paths and publishes a ResponseInfo, then handles consent
        /// and session cookies. Early returns skip everything after them, including the cookie
        /// steps at the end.
        /// </summary>
        void application_BeginRequest(object sender, EventArgs e)
        {
            // Omstart efter filförändring e.d?
            if (MustRestartSite())
            {
                // Double-checked under the lock: the outer test keeps the common path lock-free,
                // and the inner test makes sure only one of several waiting threads disposes and
                // restarts the site.
                lock (syncRoot)
                {
                    if (MustRestartSite())
                    {
                        // The old site is disposed before StartSite runs, so its resources are
                        // released before a replacement is opened.
                        var oldSite = Site.Current;
                        if (oldSite != null)
                            oldSite.Dispose();
                        StartSite();
                    }
                }
            }

            var site = Site.Current;

            // Outside the build machine, a missing or still failed site turns every request into
            // an exception carrying the startup error instead of serving content.
            if (!isBuildServer)
            {
                if (site == null || site.Startup.State == SiteStartupState.Failed)
                {
                    if (StartupException != null)
                        throw new ZalratecException(Errors.StartSiteException, "An error occurred while starting the site: {0}", StartupException, StartupException.Message);
                    else
                        throw new ZalratecException(Errors.StartSiteException, "An error occurred while starting the site: {0}", Site.Current.Startup.StartupException, Site.Current.Startup.StartupException.Message);
                }
            }

            // Sites that are starting up or in any state other than Open or Idle get no mapping;
            // the request continues unchanged.
            if (site == null || (site.Startup.State != SiteStartupState.Open && site.Startup.State != SiteStartupState.Idle))
                return;

            // All remaining work runs under a read access handle that the using block releases on
            // every exit, including the early returns and the Response.End calls made by helpers.
            using (SiteAccess.AcquireAccess(SiteAccessType.Read))
            {
                // Each request starts as the guest user; the authenticated user is set later in
                // the AuthorizeRequest handlers.
                UserContextBase.Clear();
                UserContext.SetGuestUser();

                // On the .NET Framework a thread's Name can be set only once, so pooled threads
                // that already carry a name keep it.
                if (Thread.CurrentThread.Name == null)
                    Thread.CurrentThread.Name = "ASP.Net Request";

                HttpContext context = HttpContext.Current;
                ItemRef itemRef = null;
                Uri url = context.Request.Url;

                // Don't allow requests to our own AppVirtualDir
                if (url.PathAndQuery.StartsWith("/" + CmsPathProvider.Prefix + "/", StringComparison.OrdinalIgnoreCase))
                {
                    // The prefix is reserved for paths this module rewrites internally; requests
                    // that name it directly are rejected.
                    throw new ZalratecException(Errors.InvalidRequest, "Invalid request");
                }

                // Avbryt ombytning av om url pekar direkt mot en resursfil
                // i dotnetnuke-sajter som använder resource.ashx.
                if (url.PathAndQuery.StartsWith("/res/", StringComparison.OrdinalIgnoreCase)
                    || url.PathAndQuery.StartsWith("/cms/res/", StringComparison.OrdinalIgnoreCase))
                    return;

                // UrlRewrite has already written and ended a redirect response when it returns
                // true.
                if (UrlRewrite())
                    return;

                Uri remappedUrl = null;

                // MapToNormalUrl sets itemRef only when the URL is a friendly name for an item;
                // otherwise it stays null and the fallback below is tried.
                string mappedUrl = site.Channels.FriendlyNames.MapToNormalUrl(url, out itemRef);

                // For items served by an ASP.NET file type, the mapped URL is replaced by the
                // request path under the internal prefix. Example: "/news/article?x=1" for an item
                // with extension "aspx" gives path "news/article" and becomes "/" + prefix +
                // "/news/article.aspx?x=1".
                if (itemRef != null)
                {
                    remappedUrl = new Uri(mappedUrl);
                    ItemInfo ii = Site.Current.Cms.GetItemInfoByNumber(itemRef.Number);
                    if (ii != null && Web.Utility.IsAspNetFileExtension(ii.FileType.FileExtension))
                    {
                        string query;
                        // UriComponents.Path returns the path without its leading slash, so the
                        // site root yields an empty string.
                        string localPath = url.GetComponents(UriComponents.Path, UriFormat.Unescaped);

                        if (localPath.Equals(""))
                        {
                            // At the site root no rewrite happens at all, not even to the mapped
                            // URL.
                            remappedUrl = null;
                        }
                        else
                        {
                            // The extension test is ordinal and case-sensitive: "page.ASPX" with
                            // extension "aspx" becomes "page.ASPX.aspx".
                            if (!localPath.EndsWith("." + ii.FileType.FileExtension, StringComparison.Ordinal))
                                localPath = localPath + "." + ii.FileType.FileExtension;

                            query = url.GetComponents(UriComponents.Query, UriFormat.UriEscaped);
                            if (!string.IsNullOrEmpty(query))
                            {
                                localPath += "?" + query;
                            }

                            remappedUrl = new Uri(url, "/" + CmsPathProvider.Prefix + "/" + localPath);
                        }
                    }
                }
                else
                {
                    // Kolla om vi kanske klarar vanliga fria urler
                    remappedUrl = TestForPartiallyCorrectFriendlyUrl(url);
                }

                // Byt till ny URL om key finns  
                if (remappedUrl != null)
                    context.RewritePath(remappedUrl.PathAndQuery);

                // Byt till nya URL om vi redan är inom kanalon men vi har bättre lagt för denna url nu.
                Locator loc = new Locator(context.Request.Url);
                // Requests that resolve to an item number get a CMS response description, unless
                // they are rewritten or redirected first.
                if (loc.ItemReference != null && loc.ItemReference.Number > 0)
                {
                    ItemInfo ii = Site.Current.Cms.GetItemInfoByNumber(loc.ItemReference.Number);
                    // The channel code is read back by GetAcceptedCookies to build the channel's
                    // consent cookie name.
                    context.Items["ix_channel_code"] = loc.ItemReference.Channel.Code;
                    // The original URL is kept so that context_AuthorizeRequest can compare it
                    // with the item's friendly URL.
                    context.Items["enforcefriendlyurl.olduri"] = url;
                    if (ii != null && Web.Utility.IsAspNetFileExtension(ii.FileType.FileExtension))
                    {
                        // MapToFriendlyUrl works on the original, pre-rewrite URL; a null result
                        // skips this routing.
                        string friendlyUrl = site.Channels.FriendlyNames.MapToFriendlyUrl(url);
                        if (friendlyUrl != null)
                        {
                            // Example: "/news/article" has no dot in its last part and becomes
                            // "/news/article.aspx.mvc"; "/news/report.pdf" loses its extension and
                            // becomes "/news/report.mvc". A trailing slash leaves an empty last
                            // part, which also gets ".aspx".
                            string[] parts = friendlyUrl.Split('/');
                            if (parts[parts.Length - 1].LastIndexOf('.') == -1)
                                friendlyUrl += ".aspx";
                            else
                                friendlyUrl = friendlyUrl.Substring(0, friendlyUrl.LastIndexOf('.'));

                            friendlyUrl += ".mvc";

                            // The path is rewritten under the internal prefix for the virtual path
                            // provider, and BeginRequest returns before the cookie steps.
                            context.RewritePath("/" + CmsPathProvider.Prefix + "/" + new Locator(friendlyUrl).Url.PathAndQuery);
                            return;
                        }
                    }

                    // Items stored in an asset folder with a path may be rewritten or redirected
                    // by ResolveAssetUrl; items in the "AIM" channel always skip that and fall
                    // through to the response description.
                    if (ii != null && ii.AssetFolder != null && !string.IsNullOrEmpty(ii.AssetPath))
                    {
                        if ((!loc.ItemReference.Channel.Code.Equals("AIM", StringComparison.OrdinalIgnoreCase)) && this.ResolveAssetUrl(ii, loc))
                            return;
                    }

                    // The remaining item requests hand the handler a CmsResponseInfo through
                    // ResponseInfo.Current.
                    CmsResponseInfo responseInfo = new CmsResponseInfo();

                    // An item number that resolves to no item info leaves the content type and
                    // file name unset; the handler then answers that the item is not found.
                    responseInfo.ContentType = ii?.FileType.MimeType.Name;
                    responseInfo.ItemNr = loc.ItemReference.Number;
                    responseInfo.RequestBaseUrl = loc.BaseUrl;
                    responseInfo.RequestFileName = ii?.FriendlyName;
                    responseInfo.RequestUrl = loc.Url;

                    ResponseInfo.Current = responseInfo;
                }
                else if (loc.IsLocalFile)
                {
                    ResponseInfo responseInfo = new ResponseInfo();
                    bool isMapped;

                    // Under WinForm hosting the path may be remapped; the remapped path is also
                    // stored in Items for PostMapRequestHandler.
                    string localFile = GetPhysicalPath(context.Request.Url, context.Request.PhysicalPath, out isMapped);

                    if (File.Exists(localFile))
                    {
                        responseInfo.LastModified = File.GetLastWriteTime(localFile);
                        // The file's last-write time goes to TryToEndWithNotModified. For a
                        // remapped file the method then returns without setting
                        // ResponseInfo.Current, and PostMapRequestHandler sends the file.
                        ResponseInfo.TryToEndWithNotModified(context, responseInfo.LastModified, responseInfo.MaxAge);

                        if (isMapped) return;
                    }

                    // Example: "logo.png" gives ".png" and then "png"; a file without an extension
                    // gives an empty string.
                    string ext = Path.GetExtension(localFile);
                    if (ext.StartsWith("."))
                        ext = ext.Substring(1);

                    FileType[] fileTypes = Site.Current.FileTypes.GetByExtension(ext);

                    // When several file types share an extension, the first one supplies the MIME
                    // type; no match leaves ContentType unset.
                    if (fileTypes != null && fileTypes.Length != 0)
                        responseInfo.ContentType = fileTypes[0].MimeType.Name;

                    responseInfo.RequestBaseUrl = loc.BaseUrl;
                    responseInfo.RequestFileName = Path.GetFileName(localFile);
                    responseInfo.RequestUrl = context.Request.Url;

                    ResponseInfo.Current = responseInfo;
                }

                // Consent cookies are parsed before the session cookie is set, which lets the
                // policy check see this request's choices.
                GetAcceptedCookies();
                SetSessionCookie(context);
            }
        }

        /// <summary>
        /// Returns true only after writing a redirect and ending the response; returns false when
        /// rewriting is turned off, no rule matches, or the rule points to a channel code the site
        /// does not have.
        /// </summary>
        bool UrlRewrite()
        {
            string newUrl = null;
            int? docNr;
            string channelCode;
            int statusCode;
            bool transferQueryString;

            // The setting defaults to true, so rewriting is active unless it is turned off
            // explicitly.
            if (Site.Current.Settings.GetBooleanValue("", "urlrewriter.enabled", true)
                && Site.Current.UrlRewriter.Rewrite(HttpContext.Current.Request.Url, out docNr, out channelCode, out newUrl, out statusCode, out transferQueryString))
            {
                // A rule that targets a document builds its link from the channel, replacing any
                // URL the rule returned.
                if (docNr != null
                    && !string.IsNullOrEmpty(channelCode))
                {
                    Channel ch = Site.Current.Channels[channelCode];
                    if (ch != null)
                        newUrl = ch.CreateLink(new ItemRef(docNr.Value)).ToString();
                    else
                        return false;
                }

                // Example: newUrl "/new?a=1" with request query "?b=2" becomes "/new?a=1&b=2";
                // newUrl "/new" becomes "/new?b=2". A blank query is never appended.
                if (transferQueryString && !string.IsNullOrWhiteSpace(HttpContext.Current.Request.Url.Query))
                {
                    if (!newUrl.Contains("?"))
                        newUrl += HttpContext.Current.Request.Url.Query;
                    else
                        newUrl += "&" + HttpContext.Current.Request.Url.Query.TrimStart('?');
                }

                // The rule's status code is used as is, and NoCache keeps the redirect out of
                // caches.
                HttpContext.Current.Response.StatusCode = statusCode;
                HttpContext.Current.Response.RedirectLocation = newUrl;
                HttpContext.Current.Response.Cache.SetCacheability(HttpCacheability.NoCache);

                string descr = null;
                // Only these five codes get a description; any other code leaves descr null, so
                // the page title and link text come out empty.
                switch (statusCode)
                {
                    case 301:
                        descr = "Moved permanently";
                        break;
                    case 302:
                        descr = "Found";
                        break;
                    case 303:
                        descr = "See Other";
                        break;
                    case 307:
                        descr = "Temporary redirect";
                        break;
                    case 308:
                        descr = "Permanent redirect";
                        break;
                }
                // The body is a small XHTML page linking to the target; the URL is XML-encoded
                // because it sits inside the href attribute.
                HttpContext.Current.Response.Write(
@"<!DOCTYPE html PUBLIC ""-//W3C//DTD XHTML 1.0 Strict//EN"" ""http://www.w3.org/TR/xhtml1/DTD/xhtml1-strict.dtd"">
<html xmlns=""http://www.w3.org/1999/xhtml"">
<head>
<title>" + descr + @"</title>
</head>
<body>
<p>
    <a href=""" + SXML.XmlEncode(newUrl) + @""">" + descr + @"</a>
</p>
</body>
</html>");

                HttpContext.Current.Response.End();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Handles three asset folder types and returns false for any other type, which lets
        /// BeginRequest go on to build a CmsResponseInfo. In each handled case escaping and XML
        /// encoding are turned off so the Locator yields a raw URL. DefaultAsset and both streaming
        /// types rewrite the path in-process, and RedirectAsset sends the client elsewhere.
        /// </summary>
        bool ResolveAssetUrl(ItemInfo itemInfo, Locator location)
        {
            //Stöd för assettyp, DefaultAsset
            if (itemInfo.AssetFolder.AssetType == AssetFolderType.DefaultAsset)
            {
                location.UseUriEscaping = false;
                location.UseXmlEncoding = false;
                HttpContext.Current.RewritePath(location.ToString(false));
                return true;
            }

            //Stöd för assettyp, RedirectAsset
            if (itemInfo.AssetFolder.AssetType == AssetFolderType.RedirectAsset)
            {
                location.UseUriEscaping = false;
                location.UseXmlEncoding = false;
                // The second argument ends the response after the redirect is written.
                HttpContext.Current.Response.Redirect(location.ToString(true), true);
                return true;
            }

            //Stöd för assettyp, StreamingAssetXxxx
            if (itemInfo.AssetFolder.AssetType == AssetFolderType.StreamingAssetDomain
                || itemInfo.AssetFolder.AssetType == AssetFolderType.StreamingAssetOnMachine)
            {
                location.UseUriEscaping = false;
                location.UseXmlEncoding = false;
                HttpContext.Current.RewritePath(location.ToString(false));
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads the channel's consent cookie and stores in Items the upper-cased names whose value
        /// is "1". Example: content "stats=1,ads=0,maps=1" gives ["STATS", "MAPS"]; entries without
        /// exactly one '=' are dropped. The list is stored only when the cookie exists, and blank
        /// content stores an empty list.
        /// </summary>
        void GetAcceptedCookies()
        {
            string ix_channel_code = HttpContext.Current.Items["ix_channel_code"] as string;
            List<string> acceptedCookies = new List<string>(); //for temporary save of the GDPR-information

            if (HttpContext.Current == null || HttpContext.Current.Request == null)
                return;
            // The cookie name comes from a format string filled with the channel code; when
            // BeginRequest resolved no item the code is null and string.Format puts an empty
            // string in its place.
            HttpCookie cookieValue = HttpContext.Current.Request.Cookies[string.Format(CookiePolicyManager.CookiePolicyCookieName, ix_channel_code)];
            if (cookieValue != null)
            {
                string cookieContent = CookiePolicyManager.DecodeCookie(cookieValue.Value);
                if (!string.IsNullOrEmpty((cookieContent ?? "").Trim()))
                { 
                    string[] acceptedCookieRaw = cookieContent.Split(',');
                    
                    foreach (string s in acceptedCookieRaw)
                    {
                        var kv = s.Split('=');
                        if (kv.Length == 2 &&  kv[1] == "1")
                            acceptedCookies.Add(kv[0].ToUpperInvariant());
                    }
                }
                HttpContext.Current.Items["ix_acceptedCookies"] = acceptedCookies;
            }
        }

        /// <summary>
        /// When custom error handling is on and the first path segment equals a channel's friendly
        /// name (ignoring case), returns a key-based URL to that channel's default document.
        /// Example: "/en/missing" has segments "/", "en/", "missing"; a channel named "en" gives
        /// scheme, authority, "/", default document, then "?" + id parameter + "=" + a new GUID.
        /// Because no item has that key, the request is handled as a missing item within that
        /// channel.
        /// </summary>
        Uri TestForPartiallyCorrectFriendlyUrl(Uri url)
        {
            if (!CustomErrors.HandleErrors || url.Segments.Length < 2)
                return null;

            Channel ch = null;

            // Segments keep their trailing slash, as in "en/", so it is trimmed before comparing.
            string channelName = url.Segments[1].TrimEnd('/', '\\');
            foreach (Channel c in Site.Current.Channels)
            {
                if (channelName.Equals(c.FriendlyName, StringComparison.OrdinalIgnoreCase))
                {
                    ch = c;
                    break;
                }
            }

            if (ch == null)
                return null;

            // Generera ett obefintligt guid
            string key;
            // A new GUID is drawn until no item has it as its code, so the key is sure to resolve
            // to nothing.
            do { key = Guid.NewGuid().ToString(); }
            while (Site.Current.Cms.GetItemInfoByCode(key) != null);

            // Returnera en ny giltig nyckelbaserad url
            return new Uri(url.Scheme + "://" + url.Authority + url.Segments[0] + ch.DefaultDocument + "?" + ch.IdParameter + "=" + key);
        }

        /// <summary>
        /// For GET requests outside the resource paths, sends a 301 to the item's friendly URL when
        /// the original path differs from it. Example: with f = "/news/article", the path
        /// "/news/article" matches; "/news/article.aspx" matches only when the item's name type
        /// includes the file extension; "/news/article-old" never matches; "/news/ARTICLE" matches
        /// only when comparison ignores case.
        /// </summary>
        void CheckEnforceFriendlyUrl(HttpContext httpContext, Uri oldUri, Locator locator, ItemInfo itemInfo)
        {
            // Update URL? This only works when item is loaded through a matching route (based on friendly url).

            if (Site.Current.Channels.FriendlyNames.EnforceFriendlyName && locator.ItemReference.Channel.UseFriendlyNames && itemInfo?.FriendlyName != null)
            {
                if (!oldUri.PathAndQuery.StartsWith("/res/", StringComparison.OrdinalIgnoreCase)
                    && !oldUri.PathAndQuery.StartsWith("/cms/res/", StringComparison.OrdinalIgnoreCase)
                    && httpContext.Request.HttpMethod.Equals("GET", StringComparison.OrdinalIgnoreCase))
                {
                    string f = Site.Current.Channels.FriendlyNames.MapToFriendlyUrl(locator.ItemReference);
                    string path = oldUri.AbsolutePath;
                    StringComparison comparer = Site.Current.Channels.FriendlyNames.CompareCaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

                    bool matching =
                        (
                            path.Length == f.Length ||
                            ((itemInfo.FriendlyNameType & FriendlyNameType.FileExtensionInName) == FriendlyNameType.FileExtensionInName &&
                             path.Length > f.Length && path[f.Length] == '.')
                        )
                        &&
                            path.StartsWith(f, comparer);

                    //solution for powernavigator
                    //if url is for root page, powernavigator always append friendlyname of root channel at beginning of url, something like "/en/" and "<friendlyname>/en/"
                    if (itemInfo.Number == locator.ItemReference.Channel.RootNumber
                     && (itemInfo.FriendlyNameType & FriendlyNameType.ReservedFriendlyName) == FriendlyNameType.ReservedFriendlyName
                     && (itemInfo.FriendlyNameType & FriendlyNameType.FileExtensionInName) == FriendlyNameType.FileExtensionInName
                     && oldUri.Segments.Length > 2
                     && oldUri.Segments[1].Equals(itemInfo.FriendlyName + ".mvc/", StringComparison.OrdinalIgnoreCase))
                        matching = true;

                    // Before redirecting, the channel must be able to render the item and the user
                    // must have access; otherwise the method returns and the request goes on at
                    // its current URL.
                    if (!matching)
                    {
                        if (!locator.ItemReference.Channel.CanRender(locator, true))
                            return;

                        if (!CheckUserAccess(locator.ItemReference))
                            return;

                        // The redirect keeps the remaining query parameters: unnamed parameters
                        // are rewritten and the id parameter is dropped, because the friendly path
                        // already identifies the item.
                        locator.UseXmlEncoding = false;
                        Zalratec.Base.UrlParameterMappings.RewriteUnnamedParams(locator);
                        locator.Query.Remove(locator.ItemReference.Channel.IdParameter);  // Remove the id parameter

                        string queryString = locator.Query.ToString(false);
                        if (queryString.Length > 0)
                            queryString = "?" + queryString;

                        // f is resolved against the request URL; example: f "/news/article" with
                        // query "page=2" gives the same scheme and host with
                        // "/news/article?page=2".
                        string redirectUrl = new Uri(locator.Url, f + queryString).ToString();

                        // A 301 marked NoCache, with a link page, then End stops the pipeline so
                        // the item itself is not rendered.
                        httpContext.Response.StatusCode = 301;
                        httpContext.Response.RedirectLocation = redirectUrl;
                        httpContext.Response.Cache.SetCacheability(HttpCacheability.NoCache);
                        httpContext.Response.Write(@"<!DOCTYPE html PUBLIC ""-//W3C//DTD XHTML 1.0 Strict//EN"" ""http://www.w3.org/TR/xhtml1/DTD/xhtml1-strict.dtd"">
<html xmlns=""http://www.w3.org/1999/xhtml"">
  <head>
    <title>Moved permanently</title>
  </head>
  <body>
    <p>
      <a href=""" + SXML.XmlEncode(redirectUrl) + @""">Moved permanently</a>
    </p>
  </body>
</html>");

                        httpContext.Response.End();
                    }
                }
            }
        }

        /// <summary>
        /// Example: with browse access 1, a signed-in user passes; a guest passes only when the
        /// channel is not secure; access 0 fails for everyone.
        /// </summary>
        bool CheckUserAccess(ItemRef itemReference)
        {
            bool isGuest = UserContext.Current.UserProfile.User.IsGuestUser;
            return (Site.Current.Security.ContentAccess.GetBrowseAccess(itemReference.Number) > 0) &&
                    (
                    (!isGuest) ||
                    (isGuest && !itemReference.Channel.IsSecure)
                    );
        }

        /// <summary>
        /// Only under WinForm hosting is the request path resolved through the site file system;
        /// when that yields a path other than the request's own physical path, it is stored in
        /// Items["VIRTUAL_PATH_FILE"] and flagged as mapped. Any failure in that lookup returns the
        /// fallback path unflagged.
        /// </summary>
        string GetPhysicalPath(Uri webPath, string fallbackPath, out bool isMappedVirtualPath)
        {
            isMappedVirtualPath = false;
            if (General.IsHostedInWinForm)
            {
                try
                {
                    string mappedPath = Site.Current.FileSystem.GetAbsolutePath(webPath.LocalPath);

                    if (!mappedPath.Equals(fallbackPath, StringComparison.OrdinalIgnoreCase))
                    {
                        HttpContext.Current.Items["VIRTUAL_PATH_FILE"] = mappedPath;
                        isMappedVirtualPath = true;
                        return mappedPath;
                    }
                }
                catch
                {
                    return fallbackPath;
                }
            }

            return fallbackPath;
        }

        /// <summary>
        /// Registered after context_AuthorizeRequest, so it runs second. A posted token field turns
        /// the request into a token-setting call answered with "OK" or "FAILED", ending the
        /// response either way. Otherwise an unauthenticated principal is passed to
        /// AuthenticateRequest, and SetCurrentUser runs again so the user context reflects any
        /// principal single sign-on loaded.
        /// </summary>
        private void context_AuthorizeRequest_SingleSignOn(object sender, EventArgs e)
        {
            // Kolla SSO-felhantering (ladda user-principal från validerat sso-token om denna inte redan inläst)
            Site site = Site.Current;
            if (site == null || site.Startup.State != SiteStartupState.Open)
                return;

            using (SiteAccess.AcquireAccess(SiteAccessType.Read))
            {
                IPrincipal p = HttpContext.Current.User;

                // Request.Form only holds values for form posts, so for other requests the field
                // is absent and this step is skipped.
                string setTokenCookie = HttpContext.Current.Request.Form["__zalratec_singlesignon_token_setcookie"];
                if (!String.IsNullOrEmpty(setTokenCookie))
                {
                    var context = HttpContext.Current;

                    if (SingleSignOnManager.RefreshToken(setTokenCookie))
                    {
                        // The cookie is only written when RefreshToken accepts the token;
                        // Factory.SetCookieDefaults applies the site's standard cookie settings.
                        var cookie = new HttpCookie("ZalratecSsoToken", setTokenCookie);
                        Factory.SetCookieDefaults(cookie);
                        context.Response.Cookies.Add(cookie);
                        context.Response.Write("OK");
                    }
                    else
                    {
                        context.Response.Write("FAILED");
                    }
                    context.Response.End();
                    return;
                }

                if (p == null || !p.Identity.IsAuthenticated)
                {
                    SingleSignOnManager.AuthenticateRequest();
                }
                Handler.SetCurrentUser();
            }
        }

        /// <summary>
        /// When the cookie policy forbids the session cookie it is deleted; otherwise a new cookie
        /// with a GUID value is added only if the request does not already carry one with that
        /// exact, case-sensitive name.
        /// </summary>
        void SetSessionCookie(HttpContext httpContext)
        {
            if (Site.Current == null)
                return;

            if (!Site.Current.CookiePolicyManager.IsAllowed(CmsClient.SessionCookieName))
            {
                // Radera sessionscookie om den finns
                DeleteCookie(CmsClient.SessionCookieName);
                return;
            }

            // Skapa en ny sessionscookie med GUID om denna inte redan finns på klienten
            string[] keys = httpContext.Request.Cookies.AllKeys;
            string sessionCookieName = CmsClient.SessionCookieName;
            for (int i = 0; i < keys.Length; i++)
            {
                if (keys[i] == sessionCookieName)
                    return;
            }

            HttpCookie sessionCookie = new HttpCookie(CmsClient.SessionCookieName, Guid.NewGuid().ToString());
            Factory.SetCookieDefaults(sessionCookie);
            // The expiry uses local time plus the configured lifetime, so each newly created
            // cookie gets a fresh expiration.
            sessionCookie.Expires = DateTime.Now.Add(CmsClient.SessionCookieExpirationTime);
            httpContext.Response.Cookies.Add(sessionCookie);
        }

        /// <summary>
        /// Deletes a cookie set on the root path; a cookie created with another path needs the
        /// two-argument overload with that path.
        /// </summary>
        public static void DeleteCookie(string cookieName)
        {
            DeleteCookie(cookieName, "/");
        }

        /// <summary>
        /// The browser drops a cookie when it receives one with the same name and path and an
        /// expiry in the past; Set replaces any cookie of that name already added to this response.
        /// Outside a request nothing happens.
        /// </summary>
        public static void DeleteCookie(string cookieName, string path)
        {
            if (HttpContext.Current != null)
            {
                HttpCookie sessionCookie = new HttpCookie(cookieName);
                sessionCookie.Expires = DateTime.Now.AddDays(-1);
                sessionCookie.Path = path;
                sessionCookie.Value = String.Empty;
                HttpContext.Current.Response.Cookies.Set(sessionCookie);
            }
        }

        /// <summary>
        /// Opens a site only while Site.Current is null, all under syncRoot so concurrent callers
        /// cannot open two sites. The new site is stored in application state whatever its startup
        /// state. Success clears startupException; failure records it and writes it to the event
        /// log instead of throwing, leaving BeginRequest to report it.
        /// </summary>
        internal static void StartSite()
        {
            lock (syncRoot)
            {
                if (Site.Current == null)
                {
                    try
                    {
                        HttpContext httpContext = HttpContext.Current;

                        // Destroy and recreate services if site should restart
                        try
                        {
                            if (Site.Current != null)
                                Site.Current.Services.Dispose();
                        }
                        catch
                        {
                            // ignore
                        }

                        string rootPath = Web.Utility.GetRootPath();

                        SiteStartupSettings settings = new SiteStartupSettings();

                        // In a WinForm host, whether background services start comes from a stored
                        // user setting that defaults to false.
                        if (General.IsHostedInWinForm)
                        {
                            // Öppna registret
                            UserSettings.Open(@"Software\Zalratec Software\Zalratec\Zalratec.TestSuite");

                            settings.StartServices = UserSettings.GetBool(@"StartAsPublicationServer", false);
                        }

                        Site site = new Site(rootPath, settings);
                        site.Open();

                        // File-change, unload and unhandled-exception handlers are attached only
                        // when the site reached the Open state.
                        if (site.Startup.State == SiteStartupState.Open)
                        {
                            site.Settings.FileDependencyChange += new EventHandler<SiteFileSystemEventArgs>(site_FileDependencyChange);
                            AppDomain.CurrentDomain.DomainUnload += CurrentDomain_DomainUnload;
                            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                        }

                        // Application.Lock keeps the write from interleaving with other writers to
                        // application state.
                        httpContext.Application.Lock();
                        httpContext.Application[SITE_KEY] = site;
                        httpContext.Application.UnLock();

                        Hook.startupException = null;
                    }
                    catch (System.Exception ex)
                    {
                        Hook.startupException = ex;
                        EventLog.WriteEntry("Zalratec", "Init error in Hook http module: " + ex.ToString(), EventLogEntryType.Error);
                    }
                }
            }
        }


        /// <summary>
        /// Logs every dependency change, as a warning when an unload is required and as information
        /// otherwise. Only the unload case calls Site.Unload with the user message. Errors from the
        /// event log and from Unload are both swallowed, so a file change never throws out of this
        /// handler.
        /// </summary>
        static void site_FileDependencyChange(object sender, SiteFileSystemEventArgs e)
        {
            string logMessage;
            string userMessage;
            EventLogEntryType et;

            if (e.UnloadOnChange)
            {
                logMessage = string.Format("File changed '{0}', calling UnloadAppDomain().", e.FullPath);
                userMessage = string.Format("The file '{0}' has changed. You must restart as soon as possible.", e.Name);
                et = EventLogEntryType.Warning;
            }
            else
            {
                logMessage = string.Format("File changed '{0}', but no unload required.", e.FullPath);
                userMessage = string.Format("The file '{0}' has changed, but restarting is not required.", e.Name);
                et = EventLogEntryType.Information;
            }

            try { new EventLog("Application") { Source = "Zalratec" }.WriteEntry(logMessage, et); }
            catch { /* ignore */ }
            try
            {
                if (e.UnloadOnChange)
                {
                    Site.Current.Unload(userMessage);
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Disposes and removes the stored site while holding the application state lock; a null
        /// application state or an empty slot leaves nothing to do.
        /// </summary>
        internal static void StopSite(HttpApplicationState application)
        {
            if (application == null)
                return; // Ingen anledning att göra något i detta fallet

            application.Lock();
            Site site = application[SITE_KEY] as Site;

            if (site != null)
            {
                site.Dispose();
                application.Remove(SITE_KEY);
            }

            application.UnLock();
        }

        /// <summary>
        /// Interlocked.Exchange returns the previous value, so only the first caller sees 0 and
        /// writes the report. The report holds the site name, the AppDomain's ".appId" data and the
        /// type, message and stack of every exception in the inner chain.
        /// </summary>
        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Logga bara ett exception (B473)
            if (Interlocked.Exchange(ref _unhandledExceptionCount, 1) != 0)
                return;

            var sb = new StringBuilder("UnhandledException occurred for site " + HostingEnvironment.SiteName + ":\r\n\r\nappId=");

            string appId = (string)AppDomain.CurrentDomain.GetData(".appId");
            if (appId != null)
                sb.Append(appId);

            try
            {
                // If the exception object is not an Exception the cast throws and is swallowed, so
                // the report then holds only the site name and app id.
                Exception ex = (Exception)e.ExceptionObject;

                while (ex != null)
                {
                    sb.AppendFormat("\r\n\r\ntype={0}\r\n\r\nmessage={1}\r\n\r\nstack=\r\n{2}\r\n\r\n",
                        ex.GetType().FullName, ex.Message, ex.StackTrace);
                    ex = ex.InnerException;
                }
            }
            catch
            {
                /* ignore */
            }

            EventLog.WriteEntry("Zalratec", sb.ToString(), EventLogEntryType.Error);
        }

        // This event is raised when ASP.NET AppDomain is unloaded
        static void CurrentDomain_DomainUnload(object sender, EventArgs e)
        {
            string reason = null;

            try
            {
                if (Site.Current != null && Site.Current.Services != null)
                    Site.Current.Services.Dispose();
            }
            catch
            {
                // ignore
            }

            StringBuilder sb = new StringBuilder();
            XmlWriter xw = XmlWriter.Create(sb);
            xw.WriteStartElement("eventdata");
            xw.WriteElementString("sitename", HostingEnvironment.SiteName);
            xw.WriteElementString("applicationid", HostingEnvironment.ApplicationID);
            xw.WriteElementString("shutdownreason", HostingEnvironment.ShutdownReason.ToString());
            xw.WriteElementString("physicalpath", HostingEnvironment.ApplicationPhysicalPath);
            xw.WriteElementString("virtualpath", HostingEnvironment.ApplicationVirtualPath);

            try
            {
                // Reads private static and instance fields of HttpRuntime by reflection; if that
                // fails, the XML keeps only the hosting environment elements.
                HttpRuntime runtime = (HttpRuntime)typeof(HttpRuntime)
                    .InvokeMember("_theRuntime",
                    BindingFlags.NonPublic
                    | BindingFlags.Static
                    | BindingFlags.GetField,
                    null, null, null);

                if (runtime != null)
                {
                    string runtimeShutDownMessage = (string)runtime.GetType().InvokeMember("_shutDownMessage",
                        BindingFlags.NonPublic
                        | BindingFlags.Instance
                        | BindingFlags.GetField,
                        null, runtime, null);

                    string runtimeShutdownStack = (string)runtime.GetType().InvokeMember("_shutDownStack",
                        BindingFlags.NonPublic
                        | BindingFlags.Instance
                        | BindingFlags.GetField,
                        null, runtime, null);

                    reason = runtimeShutDownMessage;

                    xw.WriteElementString("shutdownmessage", runtimeShutDownMessage);
                    xw.WriteElementString("shutdownstack", runtimeShutdownStack);
                }
            }
            catch
            {
                // ignore - This should work anyway
            }

            if (String.IsNullOrEmpty(reason))
            {
                reason = HostingEnvironment.ShutdownReason.ToString();
            }

            xw.WriteEndElement();
            xw.Flush();

            // On the .NET Framework Encoding.Default is the system ANSI code page, so the raw
            // event data is stored in that encoding.
            byte[] rawData = Encoding.Default.GetBytes(sb.ToString());

            try
            {
                EventLog el = new EventLog("Application") { Source = "Zalratec" };
                // The format arguments map {0} to the site name, {1} to the reason and {2} to the
                // application ID.
                el.WriteEntry(
                    String.Format("AppDomain unloaded for process {2}, site {0}.\nReason: {1}", HostingEnvironment.SiteName, reason, HostingEnvironment.ApplicationID),
                    EventLogEntryType.Information, (int)Errors.RuntimeUnload, 
                    (short)EventLogEvents.RuntimeUnload, rawData);
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Runs once the handler is chosen, in three cases. A CMS Handler may be replaced by the
        /// session handler, depending on the item's session mode. Any other non-default handler is
        /// left alone. With no handler, or the default handler, the file is checked and a remapped
        /// one is sent directly.
        /// </summary>
        void context_PostMapRequestHandler(object sender, EventArgs e)
        {
            if (Security.UserContext.Current == null || Site.Current == null || Site.Current.Startup.State != SiteStartupState.Open)
                return;

            using (SiteAccess.AcquireAccess(SiteAccessType.Read))
            {
                // Kolla om current user behöver sättas
                if (Security.UserContext.Current == null)
                    Handler.SetCurrentUser();

                HttpContext current = HttpContext.Current;

                if (current.Handler is Handler)
                {
                    Locator locator = new Locator(current.Request.Url);
                    if (locator.ItemReference == null)
                        return;

                    ItemInfo itemInfo = Site.Current.Cms.GetItemInfoByNumber(locator.ItemReference.Number);
                    // Items of excluded content types keep the normal handler and store no session
                    // mode.
                    if (itemInfo == null || Site.Current.Sessions.IsExcluded(itemInfo.ContentType))
                        return;

                    // The mode and whether it was NotSet go into Items so EndRequest can store the
                    // mode learned from this request.
                    SessionMode mode = Site.Current.Sessions.GetSessionMode(itemInfo.Number);
                    current.Items["SessionMode"] = mode;
                    current.Items["SessionModeWasNotSet"] = mode == SessionMode.NotSet;
                    // Items whose mode is already Cookie keep the normal handler; NotSet and every
                    // other mode get the session handler.
                    if (mode == SessionMode.Cookie)
                        return;

                    current.Handler = new SessionHandler();
                    // Registered here and unregistered in EndRequest, so each request wrapped in
                    // SessionHandler is tracked for exactly its own lifetime.
                    SessionRequestManager.RegisterRequest(current);
                    return;
                }
                
                if ((current.Handler != null) && !(current.Handler is DefaultHttpHandler))
                {
                    return;
                }

                string physicalPath = HostingEnvironment.MapPath(current.Request.FilePath);
                bool isMappedVirtualPath = false;

                // A path remapped by GetPhysicalPath in BeginRequest replaces the one mapped from
                // the request's file path.
                if (HttpContext.Current.Items["VIRTUAL_PATH_FILE"] != null)
                {
                    physicalPath = (string)HttpContext.Current.Items["VIRTUAL_PATH_FILE"];
                    isMappedVirtualPath = true;
                }

                long length = -1L;
                try
                {
                    // Directories are left to the handler already chosen.
                    if (Directory.Exists(physicalPath))
                    {
                        return;
                    }
                    // Opening the file with read sharing checks that it exists and can be read
                    // before its length is stored in Items["FileSize"]; the stream is closed
                    // straight away.
                    using (new FileStream(physicalPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        length = new FileInfo(physicalPath).Length;
                        current.Items["FileSize"] = length;
                    }
                }
                catch (Zalratec.Base.SecurityException)
                {
                    // Access errors become Unauthorized and every other failure becomes 404.
                    throw new HttpException((int)HttpStatusCode.Unauthorized, "Access denied");
                }
                catch (UnauthorizedAccessException)
                {
                    throw new HttpException((int)HttpStatusCode.Unauthorized, "Access denied");
                }
                catch (FileNotFoundException)
                {
                    throw new HttpException(404, "File not found");
                }
                catch (DirectoryNotFoundException)
                {
                    throw new HttpException(404, "File not found");
                }
                catch (Exception)
                {
                    throw new HttpException(404, "File not found");
                }
                // Only remapped files are sent here, since the default handler would look at the
                // request's own physical path.
                if (isMappedVirtualPath && (length > -1L))
                {
                    HttpContext.Current.Response.TransmitFile(physicalPath);
                    HttpContext.Current.Response.End();
                }
            }
        }

        /// <summary>
        /// Runs for every request that reaches the end of the pipeline while a site exists, whether
        /// or not BeginRequest mapped it.
        /// </summary>
        void application_EndRequest(object sender, EventArgs e)
        {
            HttpContext context = HttpContext.Current;

            if (Site.Current == null || context == null)
                return;

            using (SiteAccess.AcquireAccess(SiteAccessType.Read))
            {
                if (context.Handler is SessionHandler)
                {
                    SessionRequestManager.UnregisterRequest(context);

                    // The session mode is stored only when rendering completed and no mode was
                    // known when the handler was mapped; a mode still NotSet is stored as Cookie,
                    // so the next request for that item keeps the normal handler.
                    if (((SessionHandler)context.Handler).RenderCompleted &&
                         context.Items.Contains("ResponseInfo") &&
                         context.Items.Contains("SessionMode") &&
                         context.Items.Contains("SessionModeWasNotSet") &&
                        (bool)context.Items["SessionModeWasNotSet"])
                    {
                        if (!(context.Items.Contains("IsAIMRequest") && (bool)context.Items["IsAIMRequest"]))
                        {
                            CmsResponseInfo ri = context.Items["ResponseInfo"] as CmsResponseInfo;
                            SessionMode mode = (SessionMode)context.Items["SessionMode"];

                            if (mode == SessionMode.NotSet)
                                mode = SessionMode.Cookie;

                            Site.Current.Sessions.SetSessionMode(ri.ItemNr, mode);
                        }
                    }
                }

                // Redirects carrying a ReturnUrl parameter, as forms login redirects do, are
                // rebuilt by FixRedirectLocation.
                if (!string.IsNullOrEmpty(context.Response.RedirectLocation) && (context.Response.RedirectLocation.IndexOf("ReturnUrl=") != -1))
                {
                    string newLocation = FixRedirectLocation();
                    context.Response.RedirectLocation = newLocation;
                }

                UserContextBase.Clear();
            }

            // For basic-authentication or JSON requests, a 302 to a forms login page becomes a
            // 401, so such clients get a status code instead of an HTML login page.
            if (context.Response.StatusCode == 302)
            {
                if (Security.Authentication.BasicAuthenticationModule.IsBasicAuthenticationRequest(context)
                    || context.Request.ContentType.Equals("application/json")) // Hack for making SSO work with /api
                {
                    Locator loc = new Locator(context.Response.RedirectLocation);
                    if (IsFormsLoginPage(context, loc))
                    {
                        RewriteUnauthorizedResponse(context);
                    }
                }
            }

            if (context.Response.StatusCode == 404)
            {
                HttpErrors.Log404();
            }

            UserContextBase.Clear();
        }

        /// <summary>
        /// Resolves the redirect against the request URL and returns it absolute. If the target is
        /// not a CMS item nothing else changes. If the current request is an item whose channel has
        /// a LoginUrl, that login page replaces the target. ReturnUrl is then set to the request's
        /// raw URL. Example: a request for "/members/page?x=1" gets ReturnUrl "/members/page?x=1",
        /// which the collection URL-encodes when the query is rebuilt.
        /// </summary>
        string FixRedirectLocation()
        {
            string redirectTo = HttpContext.Current.Response.RedirectLocation;
            string ourRawUrl = HttpContext.Current.Request.RawUrl;

            Uri calculatedRedirectUrl = new Uri(HttpContext.Current.Request.Url, redirectTo);
            Locator calculatedRedirectLocator = new Locator(calculatedRedirectUrl);
            if (calculatedRedirectLocator.ItemReference == null)
                return calculatedRedirectUrl.ToString();

            Locator ourLocator = new Locator(new Uri(new Uri(HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Authority)), ourRawUrl));
            if (ourLocator.ItemReference != null)
            {
                Channel ch = ourLocator.ItemReference.Channel;
                if (ch.LoginUrl != null)
                {
                    calculatedRedirectUrl = new Uri(calculatedRedirectUrl, ch.CreateReference(ch.LoginUrl).ToString());
                }
            }

            UriBuilder calculatedBuilder = new UriBuilder(calculatedRedirectUrl);
            NameValueCollection queryNvs = HttpUtility.ParseQueryString(calculatedBuilder.Query);
            queryNvs["ReturnUrl"] = ourRawUrl;

            if (calculatedRedirectLocator.IsFriendlyUrl)
            {
                // A friendly target URL already names its item, so the channel's id parameter is
                // dropped from the query.
                queryNvs.Remove(calculatedRedirectLocator.ItemReference.Channel.IdParameter);
            }

            calculatedBuilder.Query = queryNvs.ToString();

            return calculatedBuilder.ToString();
        }

        /// <summary>
        /// Matches the location's item reference against the forms login URL, then the location
        /// channel's LoginUrl, then every channel's LoginUrl. Without an item reference, or while
        /// no forms login URL is known, it returns false before any channel is checked.
        /// </summary>
        private bool IsFormsLoginPage(HttpContext context, Locator loc)
        {
            if (loc.ItemReference == null)
                return false;

            if (defaultLoginUrl == null)
            {
                // The cached URL is filled lazily here too, in case Init did not find the forms
                // module.
                GetDefaultLoginUrl(context.ApplicationInstance);
            }

            if (defaultLoginUrl == null)
                return false;

            Locator loginLoc = new Locator(defaultLoginUrl);

            if (loc.ItemReference.Equals(loginLoc.ItemReference))
            {
                return true;
            }

            // Matcha gentemot login-sidor definerade som "LoginUrl" i aktuell kanal
            if (loc.ItemReference.Channel != null && loc.ItemReference.Channel.LoginUrl != null)
            {
                ItemRef loginUrl = (new Locator(loc.ItemReference.Channel.LoginUrl)).ItemReference;
                if (loc.ItemReference.Equals(loginUrl))
                {
                    return true;
                }
            }


            // Matcha gentemot login-sidor definerade som "LoginUrl" i alla kanaler
            foreach (Channel channel in Site.Current.Channels)
            {
                if (channel.LoginUrl != null)
                {
                    ItemRef loginUrl = (new Locator(channel.LoginUrl)).ItemReference;
                    if (loc.ItemReference.Equals(loginUrl))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Replaces the redirect with a 401: RedirectLocation is cleared so no Location header is
        /// sent, and ClearContent drops the redirect body before the fixed HTML is written.
        /// </summary>
        private void RewriteUnauthorizedResponse(HttpContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            HttpResponse response = context.Response;
            response.StatusCode = (int)HttpStatusCode.Unauthorized;
            response.StatusDescription = "Authentication Required";
            response.RedirectLocation = null;
            response.ClearContent();
            response.ContentType = "text/html";
            response.Write(this.DefaultUnauthorizedResponseHtml);
        }

        /// <summary>
        /// Fixed HTML body sent with every 401 that RewriteUnauthorizedResponse produces.
        /// </summary>
        string DefaultUnauthorizedResponseHtml
        {
            get
            {
                return @"<html xmlns=""http://www.w3.org/1999/xhtml"">
    <head>
        <title>401 Authorization Required</title>
    </head>
    <body>
        <h1>Authorization Required</h1>
        <p>This server could not verify that you are authorized to access the document
            requested.  Either you supplied the wrong credentials (e.g., bad password), or your
            browser doesn't understand how to supply the credentials required.</p>
    </body>
</html>";
            }
        }
    }
}
