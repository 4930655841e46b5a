using System;
using System.Collections;
using System.Web;
using System.Web.Caching;
using System.Web.Hosting;
using System.IO;
using System.Threading;

using Zalratec.Base;
using Zalratec.Core;
using Zalratec.Security;
using Zalratec.Web;

namespace Zalratec.AspNet.Bridge
{
	/// <summary>
	/// VirtualPathProvider that allows ASP.NET to find cms items that are referred to using VPP urls (such as refering
	/// to items from aspx files).
	/// </summary>
	public class CmsPathProvider : VirtualPathProvider
	{
		/// <summary>
		/// This stays null until a constructor runs on a started site. While it is null, IsVPP
		/// rejects every path and all calls go to Previous.
		/// </summary>
		private static string _prefix = null;

		/// <summary>
		/// Initializes a new instance of the CmsPathProvider class.
		/// </summary>
		/// <param name="context">The context.</param>
		public CmsPathProvider(HttpApplication context)
		{
			Site site = Site.Current;

			if (site == null || site.Startup.State != SiteStartupState.Started)
			{
				return;
			}

			_prefix = site.Settings.GetStringValue("", "VirtualPathPrefix", "cmsvp");
		}

		/// <summary>
		/// The 'cms path' prefix string, for example "cmsvp".
		/// </summary>
		public static string Prefix => _prefix;

		/// <summary>
		/// Tests whether a given virtual path could be a Cms path.
		/// </summary>
		/// <param name="path">The path.</param>
		/// <returns>A boolean.</returns>
		internal bool IsVPP(string path)
		{
			if (_prefix == null)
			{
				return false;
			}

			// The match is case-insensitive and needs the trailing slash: "/CMSVP/a" matches,
			// "/cmsvp" does not.
			return path.StartsWith("/" + _prefix + "/", StringComparison.OrdinalIgnoreCase);
		}

		#region Implemented VirtualPathProvider members

		/// <summary>
		/// Gets a virtual file from the virtual path provider represented by the virtual path.
		/// </summary>
		/// <param name="virtualPath">The path to a virtual resource.</param>
		/// <returns>A reference to a <see cref="VirtualFile" />.</returns>
		public override VirtualFile GetFile(string virtualPath)
		{
			if (IsVPP(virtualPath))
			{
				return new VirtualCmsFile(virtualPath, this);
			}

			return Previous.GetFile(virtualPath);
		}

		/// <summary>
		/// Gets a <see cref="VirtualDirectory"/> object from the virtual path provider from
		/// the specified virtual path.
		/// </summary>
		/// <param name="virtualDir">A directory path within the virtual path provider.</param>
		/// <returns>A <see cref="VirtualDirectory"/> object.</returns>
		public override VirtualDirectory GetDirectory(string virtualDir)
		{
			if (IsVPP(virtualDir))
			{
				return new VirtualCmsDirectory(virtualDir);
			}

			return Previous.GetDirectory(virtualDir);
		}

		/// <summary>
		/// Determines whether a specified virtual path is within the virtual
		/// path provider.
		/// </summary>
		/// <param name="virtualPath">An absolute virtual path.</param>
		/// <returns>
		/// Returns a <see cref="Boolean">Boolean</see> value that indicates whether a virtual path is
		/// within the virtual path provider.
		/// </returns>
		public override bool FileExists(string virtualPath)
		{
			if (IsVPP(virtualPath))
			{
				// Every prefixed path is reported as existing. A path that maps to no item fails
				// later, in VirtualCmsFile.Open.
				return true; // deal with validation (in GetFile)
			}

			return Previous.FileExists(virtualPath);
		}

		/// <summary>
		/// Determines whether the directory at the specified virtual path is within the virtual path
		/// provider.
		/// </summary>
		/// <param name="virtualDir">The path to a directory.</param>
		/// <returns>True to bypass the <see cref="VirtualPathProvider"/> object registered
		/// to serve resources for this application if <paramref name="virtualDir"/> exists
		/// within the current virtual path provider; otherwise, false.</returns>
		public override bool DirectoryExists(string virtualDir)
		{
			if (IsVPP(virtualDir))
			{
				return true; // deal with validation (in GetDirectory)
			}

			return Previous.DirectoryExists(virtualDir);
		}

		/// <summary>
		/// Gets a cache dependency that is associated with the computed hash when a specific cms virtual
		/// path has changed.
		/// </summary>
		/// <param name="virtualPath">The virtual path to get the hash result for.</param>
		/// <param name="virtualPathDependencies">A collection of virtual path dependencies in the Web application, including the existing <paramref name="virtualPath"/> value.</param>
		/// <param name="utcStart">The time the cache dependency began to be evaluated.</param>
		/// <returns>A <see cref="CacheDependency"/> that contains a <see cref="UniqueId"/> for each item in the <paramref name="virtualPathDependencies"/> array.</returns>
		public override CacheDependency GetCacheDependency(string virtualPath, IEnumerable virtualPathDependencies, DateTime utcStart)
		{
			if (!IsVPP(virtualPath))
			{
				return Previous.GetCacheDependency(virtualPath, virtualPathDependencies, utcStart);
			}

			Locator link = GetCmsLocation(virtualPath);

			if (link == null)
			{
				return null; // maybe the request is using a filename or an extension, e.g. /cmsvp/folder/SettingsOverridden/renderinfo/true/SettingsOverridden.xml
			}

			// The default answer is Yes. Only an explicit No gives the timer dependency.
			if (Zalratec.Core.HostingEnvironment.Confirm(
				$"The requested Virtual File ({link.ToString(false)}) will normally be cached in ASP.NET, until a CMS change is made.\r\n" +
				"TestSuite changes will not be reflected.\r\n\r\n" +
				"Do you want ASP.NET to cache the Virtual File?",
				HostConfirmType.Invalidate, HostConfirmResult.Yes) == HostConfirmResult.No)
			{
				// no caching: invalidate after 5 seconds

				return new TimerCacheDependency(5000);
			}
			else
			{
				// The cached file is invalidated when the item with this number changes.
				return new CmsWebCacheDependency(link.ItemReference.Number);
			}
		}

		/// <summary>
		/// Creates an absolute virtual path from a combined relative and base virtual path.
		/// </summary>
		/// <param name="basePath">The application-relative virtual path.</param>
		/// <param name="relativePath">The relative path to convert to an absolute path.</param>
		/// <returns>The combined <see cref="String">String</see> of the absolute virtual path.</returns>
		public override string CombineVirtualPaths(string basePath, string relativePath)
		{
			if (_prefix != null && IsVPP("/" + relativePath))
			{
				// Every "cmsvp/" occurrence is removed and one prefix is put back, with no leading
				// slash: "cmsvp/a/cmsvp/b" becomes "cmsvp/a/b". basePath is ignored here.
				return _prefix + "/" + relativePath.Replace(_prefix + "/", "");
			}

			return base.CombineVirtualPaths(basePath, relativePath);
		}

		/// <summary>
		/// Computes a hash value based on an array of string values that represent the virtual path for a cms item.
		/// </summary>
		/// <param name="virtualPath">The path of the requested item to be rendered.</param>
		/// <param name="virtualPathDependencies">An array of string values that represent the virtual paths to resources, if any.</param>
		/// <returns>
		/// A single concatenated hash value of all the virtual path strings in the virtual path dependencies.
		/// </returns>
		public override string GetFileHash(string virtualPath, IEnumerable virtualPathDependencies)
		{
			if (IsVPP(virtualPath))
			{
				Locator link = GetCmsLocation(virtualPath);

				// Only links whose IsCms is false get an item-based hash. All others use the base
				// hash.
				if (link != null && !link.IsCms)
				{
					return GetCmsItemHash(link);
				}
			}

			return base.GetFileHash(virtualPath, virtualPathDependencies);
		}

		/// <summary>
		/// Gets the hash for a cms item.
		/// </summary>
		/// <param name="location">The location.</param>
		/// <returns></returns>
		private string GetCmsItemHash(Locator location)
		{
			CmsItem item = Site.Current.Cms.LoadItem(location.ItemReference);

			// The hash changes when the item's activation date changes or the site restarts, which
			// makes ASP.NET recompile the page.
			string hash = (location.ToString() + "/" + item.ActivationDate.ToUniversalTime() + "/"
				+ Site.Current.Startup.StartupDateTime.ToUniversalTime()).GetHashCode().ToString();

			return hash;
		}

		#endregion

		/// <summary>
		/// Gets a cms object at the specified location.
		/// </summary>
		/// <param name="virtPath"></param>
		/// <param name="location"></param>
		/// <returns>A System.IO.Stream object.</returns>
		public Stream GetCmsFile(string virtPath, Locator location)
		{
			object contents = null;

			// access check

			using (SiteAccess.AcquireAccess(SiteAccessType.Administrative))
			{
				RenderSettings settings = new RenderSettings();

				settings.UseOutputDecoding = OutputDecoding.Default;
				// Rendering uses the current user's profile even though administrative access is
				// held.
				settings.UserProfile = UserContext.Current.UserProfile;

				try
				{
					IWebPage file = new WebPage(location, settings, RequestMode.View);

					file.Execute();

					contents = file.Data;
				}
				catch (RuntimeException ex)
				{
					// unpack actual error from RenderEngineException

					if (ex.InnerException is ZalratecException se)
					{
						if (se.ErrorNumber == 1006) // if webpage denied due to PS being in use
						{
							// Only error 1006 gets a new message. Other Zalratec errors and other
							// runtime errors are rethrown unchanged.
							throw new ZalratecException(se.ErrorNumber,
								"Personalization System cannot be used in pages rendered by the Virtual Path Provider. Use region macros with the runmode property instead.");
						}
						else
						{
							throw;
						}
					}
					else
					{
						throw;
					}
				}
			}

			Stream s = new MemoryStream();

			// A byte array is returned as is, positioned at 0.
			if (contents is byte[])
			{
				s = new MemoryStream((byte[]) contents);
			}
			else
			{
				// Other content is written with the StreamWriter default UTF-8 encoding without a
				// byte order mark. The writer is not disposed, so the stream stays open. The
				// stream is rewound so the reader starts at the beginning.
				StreamWriter w = new StreamWriter(s);

				w.Write(contents);

				w.Flush();

				s.Seek(0, SeekOrigin.Begin);
			}

			return s;
		}

		/// <summary>
		/// Gets the cms location associated with the specified virtual path.
		/// </summary>
		/// <param name="virtualPath">The virtual path.</param>
		/// <returns>A Link instance.</returns>
		internal Locator GetCmsLocation(string virtualPath)
		{
			if (!IsVPP(virtualPath))
			{
				return null;
			}

			Site site = Site.Current;
			Locator link = null;

			// This strips "/cmsvp" but keeps the leading slash: "/cmsvp/news/x" gives "/news/x".
			string path = virtualPath.Substring(Prefix.Length + 1); // strip cmsvp
			string output = site.Channels.FriendlyNames.MapToNormalUrl(null, path);

			// An unchanged result means no friendly name matched, so the path is parsed as channel
			// and item.
			if (output.Equals(path, StringComparison.Ordinal))
			{
				// still old style

				string[] pieces = virtualPath.Split('/', '.');

				// "/cmsvp/alt/123.aspx" splits on '/' and '.' into "", "cmsvp", "alt", "123" and
				// "aspx". Any other piece count is rejected.
				if (pieces.Length != 5) // 0 for starting slash in /cmsvp, 1 in altchannel
				{
					return null; // maybe it's an aspx or some such
				}

				if (!pieces[1].Equals(Prefix, StringComparison.OrdinalIgnoreCase))
				{
					return null;
				}

				Channel alt = site.Channels[pieces[2]];

				if (alt == null)
				{
					return null;
				}

				link = new Locator(alt.CreateLink(new ItemRef(alt, pieces[3]), false));
			}
			else
			{
				link = new Locator(output);
			}

			// transfer known commands

			CmsRequestCommandParameters.MapQueryString(CmsRequestCommand.Vpp, link.Query, true);

			// Friendly names are turned off so the locator keeps its normal form.
			link.UseFriendlyNames = false;

			return link;
		}
	}

	/// <summary>
	/// Stops ASP.NET from caching a CMS Item's data by providing a time based cache dependency.
	/// </summary>
	public class TimerCacheDependency : CacheDependency
	{
		/// <summary>
		/// The timer.
		/// </summary>
		protected Timer timer;

		/// <summary>
		/// Initializes a new instance of the TimerCacheDependency class.
		/// </summary>
		/// <param name="milliseconds">Time to wait.</param>
		public TimerCacheDependency(int milliseconds)
		{
			// The timer fires every interval, invalidating the cached entry. DependencyDispose
			// stops it when ASP.NET releases the dependency.
			this.timer = new Timer(state => { NotifyDependencyChanged(null, null); }, null, milliseconds, milliseconds);
		}

		/// <summary>
		/// Stops the timer when the dependency is released.
		/// </summary>
		protected override void DependencyDispose()
		{
			this.timer.Dispose();
		}
	}

	/// <summary>
	/// CMS Virtual Path Provider VirtualDirectory
	/// </summary>
	public class VirtualCmsDirectory : VirtualDirectory
	{
		/// <summary>
		/// Array list that contains the default children names.
		/// </summary>
		private ArrayList children = new ArrayList();

		/// <summary>
		/// Array list that contains the default subdirectories associated with this instance.
		/// </summary>
		private ArrayList directories = new ArrayList();

		/// <summary>
		/// Array list that contains the default files associated with this instance.
		/// </summary>
		private ArrayList files = new ArrayList();

		private string virtPath;

		/// <summary>
		/// Initializes a new instance of the <see cref="VirtualCmsDirectory"/> class.
		/// </summary>
		/// <param name="virtPath">The virtual path of the <see cref="VirtualCmsDirectory"/> class.</param>
		public VirtualCmsDirectory(string virtPath) : base(virtPath)
		{
			this.virtPath = virtPath;
		}

		/// <summary>
		/// Returns an enumeration of <see cref="VirtualCmsDirectory"/> children.
		/// </summary>
		/// <value></value>
		/// <returns>An enumeration of <see cref="VirtualCmsDirectory"/> children.</returns>
		public override IEnumerable Children
		{
			get
			{
				if (this.children.Count == 0)
				{
					this.children.Add("TestCmsChild");
				}

				return this.children;
			}
		}

		/// <summary>
		/// Returns an enumeration of all the subdirectories in the <see cref="VirtualCmsDirectory"/>.
		/// </summary>
		/// <value></value>
		/// <returns>An enumeration of subdirectories in the <see cref="VirtualCmsDirectory"/> instance.</returns>
		public override IEnumerable Directories
		{
			get
			{
				if (this.directories.Count == 0)
				{
					this.directories.Add("TestCmsData");
				}

				return this.directories;
			}
		}

		/// <summary>
		/// Returns an enumeration of all the files in the <see cref="VirtualCmsDirectory"/> instance.
		/// </summary>
		/// <value></value>
		/// <returns>An enumeration of files in the Web application.</returns>
		public override IEnumerable Files => this.files;
	}

	/// <summary>
	/// CMS Virtual Path Provider VirtualFile.
	/// </summary>
	public class VirtualCmsFile : VirtualFile
	{
		private string virtPath;
		private CmsPathProvider provider;

		/// <summary>
		/// Initializes a new instance of the VirtualCmsFile class.
		/// </summary>
		/// <param name="virtPath">The virtual path to the resource represented by the <see cref="VirtualFile"/> instance.</param>
		/// <param name="provider">The VPP that created this instance.</param>
		public VirtualCmsFile(string virtPath, CmsPathProvider provider) : base(virtPath)
		{
			this.virtPath = virtPath;
			this.provider = provider;
		}

		/// <summary>
		/// Gets the name of the file.
		/// </summary>
		/// <value></value>
		/// <returns>The name of the file.</returns>
		public override string Name => base.Name;

		/// <summary>
		/// Gets a value that indicates whether the current virtual file object represents a directory.
		/// </summary>
		/// <value></value>
		/// <returns>false in all cases.</returns>
		public override bool IsDirectory => base.IsDirectory;

		/// <summary>
		/// When overridden in a derived class, returns a read-only stream to the virtual resource.
		/// </summary>
		/// <returns>
		/// A read-only stream to the virtual file.
		/// </returns>
		public override Stream Open()
		{
			// The path is mapped again on each Open. A path that maps to no item throws here
			// rather than in FileExists.
			Locator link = provider.GetCmsLocation(virtPath);

			if (link == null)
			{
				throw new ItemNotFoundException("Path could not be mapped to an item: {0}", virtPath);
			}

			return provider.GetCmsFile(virtPath, link);
		}
	}
}
