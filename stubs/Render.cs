// Stand-in for the CMS (not part of the bridge): a plain render engine. It writes an item's content, or the
// template it is given, passing markup through; it knows one SXML element, for client state.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Zalratec.Base;
using Zalratec.Runtime;
using Zalratec.Security;

namespace Zalratec.Runtime
{
	/// <summary>Handles an event of a render engine.</summary>
	public delegate void RenderEngineEventHandler(object sender, Core.RenderEngineEventArgs e);
}

namespace Zalratec.Core
{
	/// <summary>Kinds of access to the site.</summary>
	public enum SiteAccessType
	{
		Read,
		Administrative
	}

	/// <summary>Access to the site during a request. The site here is never changed in place (a change of
	/// site.xml unloads the application), so access is never held back.</summary>
	public static class SiteAccess
	{
		/// <summary>Acquires access until the result is disposed.</summary>
		public static IDisposable AcquireAccess(SiteAccessType type)
		{
			return new Access();
		}

		sealed class Access : IDisposable
		{
			public void Dispose()
			{
			}
		}
	}

	public enum HostConfirmType
	{
		Invalidate
	}

	public enum HostConfirmResult
	{
		Yes,
		No
	}

	/// <summary>The host the CMS runs in; under ASP.NET no test host is connected.</summary>
	public static class HostingEnvironment
	{
		public static bool IsConnected()
		{
			return false;
		}

		/// <summary>Gets a value of the connected test host; none here.</summary>
		public static object GetValue(string name)
		{
			return null;
		}

		/// <summary>Asks the connected test host; without one, the default answer.</summary>
		public static HostConfirmResult Confirm(string message, HostConfirmType type, HostConfirmResult defaultResult)
		{
			return defaultResult;
		}
	}

	public enum CmsRequestCommand
	{
		Vpp
	}

	/// <summary>Request commands carried in a query.</summary>
	public static class CmsRequestCommandParameters
	{
		/// <summary>Maps a command's query parameters; the stand-in knows no command parameters, so the query stays.</summary>
		public static void MapQueryString(CmsRequestCommand command, QueryParameters query, bool keep)
		{
		}
	}

	/// <summary>Response headers and data kept for the current request.</summary>
	public class ResponseInfo
	{
		/// <summary>Gets or sets the response info of the current request.</summary>
		public static ResponseInfo Current
		{
			get { return StateContext.Items["ResponseInfo"] as ResponseInfo; }
			set { StateContext.Items["ResponseInfo"] = value; }
		}

		public string ContentType { get; set; }
		public DateTime LastModified { get; set; }
		public TimeSpan MaxAge { get; set; }
		public Uri RequestBaseUrl { get; set; }
		public string RequestFileName { get; set; }
		public Uri RequestUrl { get; set; }
		public ResponseMetadata Metadata { get; } = new ResponseMetadata();

		/// <summary>Ends the response with 304 Not Modified when If-Modified-Since is not older than the last change.</summary>
		public static void TryToEndWithNotModified(HttpContext context, DateTime lastModified, TimeSpan maxAge)
		{
			string header = context.Request.Headers["If-Modified-Since"];
			if (header == null || !DateTime.TryParse(header, CultureInfo.InvariantCulture,
				DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime since))
				return;

			DateTime modified = lastModified.ToUniversalTime();
			if (modified.AddTicks(-(modified.Ticks % TimeSpan.TicksPerSecond)) > since)
				return;

			context.Response.StatusCode = 304;
			context.Response.SuppressContent = true;
			context.Response.End();
		}
	}

	/// <summary>Response info of a CMS item.</summary>
	public class CmsResponseInfo : ResponseInfo
	{
		public int ItemNr { get; set; }
	}

	/// <summary>Metadata of a response.</summary>
	public class ResponseMetadata
	{
		/// <summary>Gets or sets the page the request is transferred to.</summary>
		public string TransferLocation { get; set; }
	}

	/// <summary>The rendered output of a request.</summary>
	public class CmsResponse : ResponseInfo
	{
		readonly StringBuilder text = new StringBuilder();

		public CmsResponse(CmsRequest request)
		{
			Request = request;
		}

		public CmsRequest Request { get; }
		public bool Cacheable { get; set; }

		internal void Write(string value)
		{
			text.Append(value);
		}

		/// <summary>Sends the output on; a plain response only keeps it.</summary>
		internal protected virtual void Flush()
		{
		}

		/// <summary>Copies the headers to another response info.</summary>
		public void CopyTo(ResponseInfo target)
		{
			target.ContentType = ContentType;
			target.LastModified = LastModified;
			target.MaxAge = MaxAge;
			target.Metadata.TransferLocation = Metadata.TransferLocation;
		}

		/// <summary>Gets the rendered text.</summary>
		public override string ToString()
		{
			return text.ToString();
		}
	}

	/// <summary>Where client state is kept.</summary>
	public enum ClientStateType
	{
		None,
		Session,
		Persistent
	}

	/// <summary>Options of stored client state.</summary>
	public class ClientStateOptions
	{
		public DateTime? ExpireDate { get; set; }
		public string CookiePath { get; set; }
	}

	public class RequestClientStateEventArgs : EventArgs
	{
		internal RequestClientStateEventArgs(string key, ClientStateType type)
		{
			Key = key;
			Type = type;
		}

		public string Key { get; }
		public ClientStateType Type { get; }
		public object Value { get; set; }
	}

	public class WriteClientStateEventArgs : EventArgs
	{
		internal WriteClientStateEventArgs(string key, ClientStateType type, object value)
		{
			Key = key;
			Type = type;
			Value = value;
		}

		public string Key { get; }
		public ClientStateType Type { get; }
		public object Value { get; }
		public ClientStateOptions Options { get; } = new ClientStateOptions();
	}

	/// <summary>The visitor's client: its session cookie, and its state read and written through the host.</summary>
	public class CmsClient
	{
		public const string SessionCookieName = "ZalratecSession";

		public static readonly TimeSpan SessionCookieExpirationTime = TimeSpan.FromMinutes(20);

		public event EventHandler<WriteClientStateEventArgs> WriteClientState;
		public event EventHandler<RequestClientStateEventArgs> RequestClientState;

		internal object Read(string key, ClientStateType type)
		{
			RequestClientStateEventArgs e = new RequestClientStateEventArgs(key, type);
			RequestClientState?.Invoke(this, e);
			return e.Value;
		}

		internal void Write(string key, ClientStateType type, object value)
		{
			WriteClientState?.Invoke(this, new WriteClientStateEventArgs(key, type, value));
		}
	}

	/// <summary>Defaults for the CMS's cookies.</summary>
	public static class Factory
	{
		/// <summary>Makes a cookie HTTP-only, and secure on secure connections.</summary>
		public static void SetCookieDefaults(HttpCookie cookie, ClientStateOptions options = null)
		{
			cookie.HttpOnly = true;
			cookie.Secure = HttpContext.Current?.Request.IsSecureConnection ?? false;
		}
	}

	/// <summary>A request to render an item.</summary>
	public abstract class CmsRequest
	{
		UserProfile userProfile;

		protected CmsRequest(Locator location)
		{
			Location = location;
		}

		public Locator Location { get; }
		public bool IsInternal { get; set; }
		public IDictionary<string, string> MetaData { get; } = new Dictionary<string, string>();
		public CmsClient Client { get; } = new CmsClient();
		public IDictionary State { get; } = new Hashtable();

		/// <summary>Gets or sets the user the item is rendered for; by default the current user.</summary>
		public UserProfile UserProfile
		{
			get { return userProfile ?? UserContextBase.Current?.UserProfile; }
			set { userProfile = value; }
		}
	}

	/// <summary>A request to render the item at a location.</summary>
	public class SimpleCmsRequest : CmsRequest
	{
		public SimpleCmsRequest(Locator location) : base(location)
		{
		}
	}

	public enum OutputDecoding
	{
		Default
	}

	/// <summary>A template rendered in place of an item's content.</summary>
	public class RenderTemplate
	{
		public string Text { get; private set; }

		public static RenderTemplate Create(string text)
		{
			return new RenderTemplate { Text = text };
		}
	}

	/// <summary>Settings of a render.</summary>
	public class RenderSettings
	{
		public OutputDecoding UseOutputDecoding { get; set; }
		public UserProfile UserProfile { get; set; }
		public bool Impersonate { get; set; } = true;
		public RenderTemplate RenderTemplate { get; set; }
	}

	/// <summary>The item a request was transferred from, and its location.</summary>
	public class TransferContext
	{
		internal TransferContext(ItemRef originItem, Locator location)
		{
			OriginItem = originItem;
			Location = location;
		}

		public ItemRef OriginItem { get; }
		public Locator Location { get; }
	}

	/// <summary>The context of a render: its response, and the request for a transfer.</summary>
	public class RenderContext
	{
		readonly RenderEngine engine;

		internal RenderContext(RenderEngine engine)
		{
			this.engine = engine;
		}

		public CmsResponse Response => engine.Response;

		/// <summary>Occurs when the item is to be rendered by its transfer page.</summary>
		public event EventHandler TransferRequest;

		internal void OnTransferRequest()
		{
			TransferRequest?.Invoke(this, EventArgs.Empty);
		}
	}

	public class RenderEngineEventArgs : EventArgs
	{
		internal RenderEngineEventArgs(RenderEngine engine)
		{
			RenderEngine = engine;
		}

		public RenderEngine RenderEngine { get; }
	}

	/// <summary>Renders an item of a channel for a request.</summary>
	public class RenderEngine : IDisposable
	{
		readonly Channel channel;
		CmsItem item;

		public RenderEngine(Channel channel, CmsRequest request, RenderSettings settings)
		{
			this.channel = channel;
			Request = request;
			Settings = settings;
			Context = new RenderContext(this);
		}

		public CmsRequest Request { get; }
		public RenderSettings Settings { get; }
		public RenderContext Context { get; }
		public CmsResponse Response { get; set; }
		public bool IsCancelled { get; private set; }
		public Exception LastError { get; private set; }
		public long ElapsedMilliseconds { get; private set; }

		public event RenderEngineEventHandler BeforeExecute;
		public event RenderEngineEventHandler AfterItemDataLoad;
		public event RenderEngineEventHandler AfterExecute;
		public event RenderEngineEventHandler EndRender;

		/// <summary>Loads the item: ItemNotFoundException when it is unknown, SecurityException when the user may not see it.</summary>
		public void Open()
		{
			if (item != null)
				return;

			ItemRef itemRef = Request.Location.ItemReference;
			item = itemRef == null || channel == null ? null : channel.Items.Find(i => i.Number == itemRef.Number);
			if (item == null)
			{
				string path = HttpContext.Current?.Request.RawUrl ?? Request.Location.Address;
				throw new ItemNotFoundException("The item could not be found: {0}", path) { Path = path };
			}

			IUser user = Request.UserProfile?.User;
			if (item.BrowseAccess <= 0 || (channel.IsSecure && (user == null || user.IsGuestUser)))
				throw new SecurityException("Access denied to item {0}.", item.Number);
		}

		/// <summary>Renders the template, else the item's content, or transfers to the item's page.</summary>
		public void Render()
		{
			Stopwatch watch = Stopwatch.StartNew();
			try
			{
				Open();
				Response = Response ?? new CmsResponse(Request);
				Response.ContentType = item.FileType.MimeType.Name;
				Response.LastModified = item.Modified;
				Response.Cacheable = !channel.IsSecure;
				AfterItemDataLoad?.Invoke(this, new RenderEngineEventArgs(this));
				BeforeExecute?.Invoke(this, new RenderEngineEventArgs(this));

				if (Settings.RenderTemplate == null && !Request.IsInternal && item.TransferPage != null)
				{
					HttpContext.Current.Items["TransferContext"] = new TransferContext(new ItemRef(channel, item.Number), Request.Location);
					Response.Metadata.TransferLocation = item.TransferPage;
					Context.OnTransferRequest();
					return;
				}

				Response.Write(XmlProcessor.Process(Settings.RenderTemplate?.Text ?? item.Content, Request.Client));
				AfterExecute?.Invoke(this, new RenderEngineEventArgs(this));
				Response.Flush();
				EndRender?.Invoke(this, new RenderEngineEventArgs(this));
			}
			catch (Exception ex) when (!(ex is System.Threading.ThreadAbortException))
			{
				LastError = ex;
				throw;
			}
			finally
			{
				ElapsedMilliseconds = watch.ElapsedMilliseconds;
			}
		}

		public void Dispose()
		{
		}
	}

	public enum WhitespaceMode
	{
		Compact,
		Preserve
	}

	/// <summary>SXML: markup wrapped in &lt;sxml&gt;, with one element of its own,
	/// &lt;se:clientstate key="k" type="Session|Persistent" set="v"/&gt;, which writes the stored value and stores a new one.</summary>
	public static class XmlProcessor
	{
		static readonly Regex wrapper = new Regex(@"</?(sxml|se:region)\b[^>]*>");
		static readonly Regex clientState = new Regex(@"<se:clientstate\b([^>]*)/>");
		static readonly Regex attribute = new Regex(@"(\w+)=""([^""]*)""");

		/// <summary>Wraps markup in &lt;sxml&gt; and the given element, unless it is SXML already.</summary>
		public static string WrapInSXml(string ns, string text, WhitespaceMode mode, string element)
		{
			if (mode == WhitespaceMode.Compact)
				text = text.Trim();
			if (text.StartsWith("<sxml", StringComparison.Ordinal))
				return text;
			return "<sxml><" + element + ">" + text + "</" + element + "></sxml>";
		}

		internal static string Process(string text, CmsClient client)
		{
			text = wrapper.Replace(text ?? "", "");
			return clientState.Replace(text, m =>
			{
				Dictionary<string, string> a = new Dictionary<string, string>();
				foreach (Match attr in attribute.Matches(m.Groups[1].Value))
					a[attr.Groups[1].Value] = HttpUtility.HtmlDecode(attr.Groups[2].Value);
				ClientStateType type = (ClientStateType) Enum.Parse(typeof(ClientStateType), a["type"], true);
				object value = client.Read(a["key"], type);
				if (a.ContainsKey("set"))
					client.Write(a["key"], type, a["set"]);
				return HttpUtility.HtmlEncode(Convert.ToString(value));
			});
		}
	}
}
