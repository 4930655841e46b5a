// Stand-in for the CMS (not part of the bridge): channels, items and file types, read from site.xml.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Zalratec.Base;
using Zalratec.Core.Assets.Configuration;

namespace Zalratec.Core.Assets.Configuration
{
	/// <summary>How an asset folder serves its files.</summary>
	public enum AssetFolderType
	{
		DefaultAsset,
		RedirectAsset,
		StreamingAssetDomain,
		StreamingAssetOnMachine
	}

	/// <summary>A folder of asset files, with the URL its files are served at.</summary>
	public class AssetFolder
	{
		internal AssetFolder(XElement e)
		{
			Name = (string) e.Attribute("name");
			AssetType = (AssetFolderType) Enum.Parse(typeof(AssetFolderType), (string) e.Attribute("type"));
			Url = ((string) e.Attribute("url")).TrimEnd('/');
		}

		public string Name { get; }
		public AssetFolderType AssetType { get; }
		public string Url { get; }
	}
}

namespace Zalratec.Core
{
	/// <summary>Flags of an item's friendly name.</summary>
	[Flags]
	public enum FriendlyNameType
	{
		None = 0,
		FileExtensionInName = 1,
		ReservedFriendlyName = 2
	}

	/// <summary>A MIME type.</summary>
	public class MimeType
	{
		internal MimeType(string name)
		{
			Name = name;
		}

		public string Name { get; }
	}

	/// <summary>A file type: an extension and its MIME type.</summary>
	public class FileType
	{
		internal FileType(XElement e)
		{
			FileExtension = (string) e.Attribute("extension");
			MimeType = new MimeType((string) e.Attribute("mime"));
		}

		public string FileExtension { get; }
		public MimeType MimeType { get; }
	}

	/// <summary>The site's file types.</summary>
	public class FileTypeCollection
	{
		readonly List<FileType> types;

		internal FileTypeCollection(XElement root)
		{
			types = root.Elements("filetype").Select(e => new FileType(e)).ToList();
		}

		/// <summary>Gets the file types registered for an extension (without its dot).</summary>
		public FileType[] GetByExtension(string extension)
		{
			return types.Where(t => string.Equals(t.FileExtension, extension, StringComparison.OrdinalIgnoreCase)).ToArray();
		}
	}

	/// <summary>What the site knows of an item.</summary>
	public class ItemInfo
	{
		internal ItemInfo(Channel channel, XElement e, Site site)
		{
			Channel = channel;
			Number = (int) e.Attribute("number");
			Code = (string) e.Attribute("code");
			FriendlyName = (string) e.Attribute("friendlyName");
			FriendlyNameType = (FriendlyNameType) Enum.Parse(typeof(FriendlyNameType), (string) e.Attribute("friendlyNameType") ?? "None");
			FileType = site.FileTypes.GetByExtension((string) e.Attribute("fileType") ?? "htm").First();
			ContentType = (string) e.Attribute("contentType");
			BrowseAccess = (int?) e.Attribute("browse") ?? 1;
			Modified = (DateTime?) e.Attribute("modified") ?? new DateTime(2000, 1, 1);
			ActivationDate = (DateTime?) e.Attribute("activation") ?? Modified;
			string folder = (string) e.Attribute("assetFolder");
			if (folder != null)
				AssetFolder = site.Data.Elements("assetFolder").Select(f => new AssetFolder(f)).First(f => f.Name == folder);
			AssetPath = (string) e.Attribute("assetPath");
			TransferPage = (string) e.Attribute("transferPage");
		}

		public int Number { get; }
		public string Code { get; }
		public Channel Channel { get; }
		public string FriendlyName { get; }
		public FriendlyNameType FriendlyNameType { get; }
		public FileType FileType { get; }
		public string ContentType { get; }
		public int BrowseAccess { get; }
		public DateTime Modified { get; }
		public DateTime ActivationDate { get; }
		public AssetFolder AssetFolder { get; }
		public string AssetPath { get; }
		public string TransferPage { get; }
	}

	/// <summary>An item with its content.</summary>
	public class CmsItem : ItemInfo
	{
		internal CmsItem(Channel channel, XElement e, Site site) : base(channel, e, site)
		{
			Content = e.Value;
		}

		public string Content { get; }
	}

	/// <summary>The site's items.</summary>
	public class ContentStore
	{
		readonly List<CmsItem> items;

		internal ContentStore(ChannelCollection channels)
		{
			items = channels.SelectMany(c => c.Items).ToList();
		}

		/// <summary>Gets an item by number, or null.</summary>
		public ItemInfo GetItemInfoByNumber(int number)
		{
			return items.FirstOrDefault(i => i.Number == number);
		}

		/// <summary>Gets an item by code, or null.</summary>
		public ItemInfo GetItemInfoByCode(string code)
		{
			return items.FirstOrDefault(i => i.Code != null && i.Code.Equals(code, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>Loads an item; a missing one throws ItemNotFoundException.</summary>
		public CmsItem LoadItem(ItemRef itemRef)
		{
			return (CmsItem) GetItemInfoByNumber(itemRef.Number)
				?? throw new ItemNotFoundException("Item {0} not found.", itemRef.Number);
		}
	}

	/// <summary>Access rights to items.</summary>
	public class SiteSecurity
	{
		internal SiteSecurity(ContentStore cms)
		{
			ContentAccess = new ContentAccess(cms);
		}

		public ContentAccess ContentAccess { get; }
	}

	/// <summary>Browse access of items.</summary>
	public class ContentAccess
	{
		readonly ContentStore cms;

		internal ContentAccess(ContentStore cms)
		{
			this.cms = cms;
		}

		/// <summary>Gets an item's browse access; 0 for a hidden or missing item.</summary>
		public int GetBrowseAccess(int number)
		{
			return cms.GetItemInfoByNumber(number)?.BrowseAccess ?? 0;
		}
	}

	/// <summary>A reference to an item, with the channel it is shown in.</summary>
	public class ItemRef
	{
		/// <summary>Initializes a reference to an item in its own channel.</summary>
		public ItemRef(int number)
		{
			Number = number;
			Channel = Site.Current?.Cms.GetItemInfoByNumber(number)?.Channel;
		}

		/// <summary>Initializes a reference to an item in a channel.</summary>
		public ItemRef(Channel channel, int number)
		{
			Channel = channel;
			Number = number;
		}

		/// <summary>Initializes a reference from a number or an item code; an unknown code gives number 0.</summary>
		public ItemRef(Channel channel, string numberOrCode)
		{
			Channel = channel;
			if (!int.TryParse(numberOrCode, out int number))
				number = Site.Current.Cms.GetItemInfoByCode(numberOrCode)?.Number ?? 0;
			Number = number;
		}

		public int Number { get; }
		public Channel Channel { get; }

		public override bool Equals(object obj)
		{
			return obj is ItemRef other && other.Number == Number && other.Channel?.Code == Channel?.Code;
		}

		public override int GetHashCode()
		{
			return Number;
		}
	}

	/// <summary>A channel: a set of items with its own URLs.</summary>
	public class Channel
	{
		internal Channel(Site site, XElement e)
		{
			Code = (string) e.Attribute("code");
			FriendlyName = (string) e.Attribute("friendlyName");
			RootNumber = (int) e.Attribute("root");
			DefaultDocument = (string) e.Attribute("defaultDocument") ?? "cms.ashx";
			IdParameter = (string) e.Attribute("idParameter") ?? "id";
			LoginUrl = (string) e.Attribute("loginUrl");
			IsSecure = (bool?) e.Attribute("secure") ?? false;
			UseFriendlyNames = (bool?) e.Attribute("useFriendlyNames") ?? true;
			ErrorPage = (int?) e.Attribute("errorPage");
			Items = e.Elements("item").Select(i => new CmsItem(this, i, site)).ToList();
		}

		public string Code { get; }
		public string FriendlyName { get; }
		public int RootNumber { get; }
		public string DefaultDocument { get; }
		public string IdParameter { get; }
		public string LoginUrl { get; }
		public bool IsSecure { get; }
		public bool UseFriendlyNames { get; }
		public int? ErrorPage { get; }
		internal List<CmsItem> Items { get; }

		/// <summary>Gets the URL of an item in this channel, friendly where the channel uses friendly names.</summary>
		public string CreateLink(ItemRef itemRef, bool useFriendlyNames = true)
		{
			return new Locator(new ItemRef(this, itemRef.Number)) { UseFriendlyNames = useFriendlyNames, UseXmlEncoding = false }.ToString(false);
		}

		/// <summary>Gets a locator for a URL of this channel.</summary>
		public Locator CreateReference(string url)
		{
			return new Locator(url) { UseXmlEncoding = false };
		}

		/// <summary>Tells whether this channel shows the locator's item.</summary>
		public bool CanRender(Locator locator, bool checkItem)
		{
			return Items.Any(i => i.Number == locator.ItemReference?.Number);
		}
	}

	/// <summary>The site's channels; the first is the default one.</summary>
	public class ChannelCollection : IEnumerable<Channel>
	{
		readonly List<Channel> channels;

		internal ChannelCollection(Site site, XElement root)
		{
			channels = root.Elements("channel").Select(e => new Channel(site, e)).ToList();
			FriendlyNames = new FriendlyNames(site.Settings);
		}

		public Channel this[string code] => channels.FirstOrDefault(c => c.Code.Equals(code, StringComparison.OrdinalIgnoreCase));

		public Channel DefaultChannel => channels[0];

		public FriendlyNames FriendlyNames { get; }

		/// <summary>Creates the engine that renders a request's item in its channel; null when no channel has it.</summary>
		public RenderEngine CreateRenderEngine(CmsRequest request)
		{
			Channel channel = request.Location.Channel;
			return channel == null ? null : new RenderEngine(channel, request, new RenderSettings());
		}

		/// <summary>Maps a URL to its item; the channel is given also when the item is unknown.</summary>
		public ItemRef Map(string url, bool allDomains, out bool isAllDomains, out Channel channel)
		{
			Locator locator = new Locator(url);
			isAllDomains = false;
			channel = locator.Channel;
			return locator.ItemReference != null && locator.ItemReference.Number > 0 ? locator.ItemReference : null;
		}

		public IEnumerator<Channel> GetEnumerator()
		{
			return channels.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	/// <summary>Maps between normal and friendly URLs.</summary>
	public class FriendlyNames
	{
		readonly SiteSettings settings;

		internal FriendlyNames(SiteSettings settings)
		{
			this.settings = settings;
		}

		public bool EnforceFriendlyName => settings.GetBooleanValue("", "EnforceFriendlyName", false);

		public bool CompareCaseSensitive => settings.GetBooleanValue("", "CompareCaseSensitive", false);

		/// <summary>Maps a friendly URL to the item's normal absolute URL; other URLs are returned as they are.</summary>
		public string MapToNormalUrl(Uri url, out ItemRef itemRef)
		{
			Locator locator = new Locator(url);
			itemRef = locator.IsFriendlyUrl ? locator.ItemReference : null;
			return itemRef == null ? url.ToString() : locator.NormalUrl(true);
		}

		/// <summary>Maps a friendly path to the item's normal URL; other paths are returned as they are.</summary>
		public string MapToNormalUrl(Uri baseUrl, string path)
		{
			Locator locator = new Locator(path);
			return locator.IsFriendlyUrl && locator.ItemReference != null ? locator.NormalUrl(false) : path;
		}

		/// <summary>Gets the friendly path of a URL's item, or null.</summary>
		public string MapToFriendlyUrl(Uri url)
		{
			ItemRef itemRef = new Locator(url).ItemReference;
			return itemRef == null ? null : MapToFriendlyUrl(itemRef);
		}

		/// <summary>Gets the friendly path of an item, or null when it has no friendly name.</summary>
		public string MapToFriendlyUrl(ItemRef itemRef)
		{
			ItemInfo info = Site.Current.Cms.GetItemInfoByNumber(itemRef.Number);
			Channel channel = itemRef.Channel ?? info?.Channel;
			if (info?.FriendlyName == null || channel?.FriendlyName == null)
				return null;
			return "/" + channel.FriendlyName + "/" + info.FriendlyName;
		}
	}
}
