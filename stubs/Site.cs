// Stand-in for the CMS (not part of the bridge): the site, read from App_Data/site.xml under the web root.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml.Linq;

namespace Zalratec.Core
{
	/// <summary>How far the site's start has come.</summary>
	public enum SiteStartupState
	{
		NotStarted,
		Initializing,
		Open,
		Started = Open,
		Complete = Open,
		Idle,
		Failed
	}

	/// <summary>Why the site's start failed.</summary>
	public enum SiteStartupFailReason
	{
		None,
		DatabaseUpgrade,
		FilesChanged,
		FilesChangedButNoUpgrade
	}

	/// <summary>Options for starting a site.</summary>
	public class SiteStartupSettings
	{
		/// <summary>Gets or sets whether background services start with the site.</summary>
		public bool StartServices { get; set; }
	}

	/// <summary>The state of a site's start.</summary>
	public class SiteStartup
	{
		/// <summary>Gets the state.</summary>
		public SiteStartupState State { get; internal set; }

		/// <summary>Gets why the start failed.</summary>
		public SiteStartupFailReason StartupFailReason { get; internal set; }

		/// <summary>Gets the error of a failed start.</summary>
		public Exception StartupException { get; internal set; }

		/// <summary>Gets when the site was opened.</summary>
		public DateTime StartupDateTime { get; internal set; }
	}

	/// <summary>Arguments of a change to a file the site depends on.</summary>
	public class SiteFileSystemEventArgs : FileSystemEventArgs
	{
		/// <summary>Initializes a new instance.</summary>
		public SiteFileSystemEventArgs(WatcherChangeTypes changeType, string directory, string name, bool unloadOnChange)
			: base(changeType, directory, name)
		{
			UnloadOnChange = unloadOnChange;
		}

		/// <summary>Gets whether the application must be unloaded.</summary>
		public bool UnloadOnChange { get; }
	}

	/// <summary>The site's settings, from its setting elements.</summary>
	public class SiteSettings
	{
		readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		internal SiteSettings(XElement root)
		{
			foreach (XElement e in root.Elements("setting"))
				values[(string) e.Attribute("name")] = (string) e.Attribute("value");
		}

		/// <summary>Occurs when a file the site depends on changes.</summary>
		public event EventHandler<SiteFileSystemEventArgs> FileDependencyChange;

		internal void OnFileDependencyChange(SiteFileSystemEventArgs e)
		{
			FileDependencyChange?.Invoke(this, e);
		}

		/// <summary>Gets a setting, or the default when it is absent.</summary>
		public string GetStringValue(string section, string key, string defaultValue)
		{
			return values.TryGetValue(key, out string value) ? value : defaultValue;
		}

		/// <summary>Gets a boolean setting, or the default when it is absent.</summary>
		public bool GetBooleanValue(string section, string key, bool defaultValue)
		{
			return values.TryGetValue(key, out string value) ? bool.Parse(value) : defaultValue;
		}
	}

	/// <summary>A CMS site: its channels, items and settings.</summary>
	public class Site : IDisposable
	{
		static Site current;
		readonly string rootPath;
		FileSystemWatcher watcher;

		/// <summary>Initializes a new site for a web root.</summary>
		public Site(string rootPath, SiteStartupSettings settings)
		{
			this.rootPath = rootPath;
			Startup = new SiteStartup();
		}

		/// <summary>Gets the site opened last, until it is disposed.</summary>
		public static Site Current => current;

		public SiteStartup Startup { get; }
		public SiteSettings Settings { get; private set; }
		public ChannelCollection Channels { get; private set; }
		public ContentStore Cms { get; private set; }
		public FileTypeCollection FileTypes { get; private set; }
		public SessionManager Sessions { get; private set; }
		public UrlRewriter UrlRewriter { get; private set; }
		public SiteSecurity Security { get; private set; }
		public SiteFileSystem FileSystem { get; private set; }
		public SiteServices Services { get; } = new SiteServices();
		public CookiePolicyManager CookiePolicyManager { get; private set; }
		internal XElement Data { get; private set; }

		/// <summary>Opens the site from App_Data/site.xml; a missing or invalid file fails the start.</summary>
		public void Open()
		{
			current = this;
			Startup.State = SiteStartupState.Initializing;
			try
			{
				string file = Path.Combine(rootPath, "App_Data", "site.xml");
				Data = XDocument.Load(file).Root;
				Settings = new SiteSettings(Data);
				FileTypes = new FileTypeCollection(Data);
				Channels = new ChannelCollection(this, Data);
				Cms = new ContentStore(Channels);
				Sessions = new SessionManager(Data);
				UrlRewriter = new UrlRewriter(Data);
				Security = new SiteSecurity(Cms);
				FileSystem = new SiteFileSystem(rootPath);
				CookiePolicyManager = new CookiePolicyManager(Settings);
				Watch(file);
				Startup.StartupDateTime = DateTime.Now;
				Startup.State = SiteStartupState.Open;
			}
			catch (Exception ex)
			{
				Startup.StartupException = ex;
				Startup.StartupFailReason = SiteStartupFailReason.FilesChanged;
				Startup.State = SiteStartupState.Failed;
			}
		}

		void Watch(string file)
		{
			watcher = new FileSystemWatcher(Path.GetDirectoryName(file), Path.GetFileName(file));
			FileSystemEventHandler changed = (sender, e) =>
			{
				watcher.EnableRaisingEvents = false;
				Settings.OnFileDependencyChange(new SiteFileSystemEventArgs(e.ChangeType, Path.GetDirectoryName(file), e.Name, true));
			};
			watcher.Changed += changed;
			watcher.Created += changed;
			watcher.Deleted += changed;
			watcher.Renamed += (sender, e) => changed(sender, e);
			watcher.EnableRaisingEvents = true;
		}

		/// <summary>Unloads the ASP.NET application, so that the next request starts the site anew.</summary>
		public void Unload(string message)
		{
			HttpRuntime.UnloadAppDomain();
		}

		/// <summary>Closes the site; it is no longer current.</summary>
		public void Dispose()
		{
			watcher?.Dispose();
			watcher = null;
			if (current == this)
				current = null;
		}
	}

	/// <summary>Background services of the site; this host runs none.</summary>
	public class SiteServices : IDisposable
	{
		/// <summary>Stops the services.</summary>
		public void Dispose()
		{
		}
	}

	/// <summary>Maps the site's virtual paths to files.</summary>
	public class SiteFileSystem
	{
		readonly string rootPath;

		internal SiteFileSystem(string rootPath)
		{
			this.rootPath = rootPath;
		}

		/// <summary>Gets the physical path of a virtual path under the web root.</summary>
		public string GetAbsolutePath(string virtualPath)
		{
			return Path.Combine(rootPath, virtualPath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
		}
	}

	/// <summary>Session modes of items, and the count of sessions.</summary>
	public class SessionManager
	{
		readonly Dictionary<int, SessionMode> modes = new Dictionary<int, SessionMode>();
		readonly HashSet<string> excluded;
		int count;

		internal SessionManager(XElement root)
		{
			excluded = new HashSet<string>(root.Elements("sessionExcluded").Select(e => (string) e.Attribute("contentType")),
				StringComparer.OrdinalIgnoreCase);
		}

		/// <summary>Counts a new session.</summary>
		public void Add()
		{
			System.Threading.Interlocked.Increment(ref count);
		}

		/// <summary>Counts an ended session.</summary>
		public void Remove()
		{
			System.Threading.Interlocked.Decrement(ref count);
		}

		/// <summary>Tells whether items of a content type never get session state.</summary>
		public bool IsExcluded(string contentType)
		{
			return contentType != null && excluded.Contains(contentType);
		}

		/// <summary>Gets an item's session mode.</summary>
		public SessionMode GetSessionMode(int number)
		{
			lock (modes)
				return modes.TryGetValue(number, out SessionMode mode) ? mode : SessionMode.NotSet;
		}

		/// <summary>Sets an item's session mode.</summary>
		public void SetSessionMode(int number, SessionMode mode)
		{
			lock (modes)
				modes[number] = mode;
		}
	}

	/// <summary>How an item keeps its visitors' state.</summary>
	public enum SessionMode
	{
		NotSet,
		Cookie,
		Session
	}

	/// <summary>Redirect rules, from the site's rule elements.</summary>
	public class UrlRewriter
	{
		readonly List<XElement> rules;

		internal UrlRewriter(XElement root)
		{
			rules = root.Elements("rule").ToList();
		}

		/// <summary>Finds the first rule for the URL's path, and gives its target.</summary>
		public bool Rewrite(Uri url, out int? docNr, out string channelCode, out string newUrl, out int statusCode, out bool transferQueryString)
		{
			XElement rule = rules.FirstOrDefault(r => string.Equals((string) r.Attribute("path"), url.AbsolutePath, StringComparison.OrdinalIgnoreCase));
			docNr = (int?) rule?.Attribute("item");
			channelCode = (string) rule?.Attribute("channel");
			newUrl = (string) rule?.Attribute("url");
			statusCode = (int?) rule?.Attribute("status") ?? 302;
			transferQueryString = (bool?) rule?.Attribute("query") ?? false;
			return rule != null;
		}
	}

	/// <summary>Which cookies visitors have accepted, per channel.</summary>
	public class CookiePolicyManager
	{
		/// <summary>The consent cookie's name; {0} is the channel code.</summary>
		public const string CookiePolicyCookieName = "ZalratecCookiePolicy_{0}";

		readonly SiteSettings settings;

		internal CookiePolicyManager(SiteSettings settings)
		{
			this.settings = settings;
		}

		/// <summary>Decodes a consent cookie's value (base64 of "name=1,name=0"); null when it is not valid.</summary>
		public static string DecodeCookie(string value)
		{
			try
			{
				return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(HttpUtility.UrlDecode(value)));
			}
			catch (FormatException)
			{
				return null;
			}
		}

		/// <summary>Tells whether a cookie may be set: always without the policy, else only when accepted.</summary>
		public bool IsAllowed(string cookieName)
		{
			if (!settings.GetBooleanValue("", "cookiepolicy.enabled", false))
				return true;

			List<string> accepted = HttpContext.Current?.Items["ix_acceptedCookies"] as List<string>;
			return accepted != null && accepted.Contains(cookieName.ToUpperInvariant());
		}
	}
}
