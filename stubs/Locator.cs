// Stand-in for the CMS (not part of the bridge): item URLs, normal (/cms.ashx?id=N) and friendly (/channel/item).
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Web;

namespace Zalratec.Core
{
	/// <summary>The query of a URL.</summary>
	public class QueryParameters : NameValueCollection
	{
		public QueryParameters() : base(StringComparer.OrdinalIgnoreCase)
		{
		}

		internal static QueryParameters Parse(string query)
		{
			QueryParameters parameters = new QueryParameters();
			parameters.Add(HttpUtility.ParseQueryString(query));
			return parameters;
		}

		/// <summary>Gets the query without its "?", with "&amp;amp;" between parameters when XML-encoded.</summary>
		public string ToString(bool xmlEncode)
		{
			StringBuilder sb = new StringBuilder();
			foreach (string key in AllKeys)
			{
				foreach (string value in GetValues(key) ?? new string[0])
				{
					if (sb.Length > 0)
						sb.Append(xmlEncode ? "&amp;" : "&");
					if (key != null)
						sb.Append(HttpUtility.UrlEncode(key)).Append('=');
					sb.Append(HttpUtility.UrlEncode(value));
				}
			}
			return sb.ToString();
		}
	}

	/// <summary>The location of an item or of a file: an item number, or a URL.</summary>
	public class Locator
	{
		Uri url;

		/// <summary>Initializes a locator of an item by number.</summary>
		public Locator(int number) : this(new ItemRef(number), null)
		{
		}

		/// <summary>Initializes a locator from an item number or a URL (relative to the current request).</summary>
		public Locator(string url)
		{
			if (int.TryParse(url, out int number))
				Init(new ItemRef(number), null);
			else
				Parse(new Uri(RequestUrl, url));
		}

		/// <summary>Initializes a locator from a URL.</summary>
		public Locator(Uri url)
		{
			Parse(url);
		}

		internal Locator(ItemRef itemRef, NameValueCollection query = null)
		{
			Init(itemRef, query);
		}

		void Init(ItemRef itemRef, NameValueCollection query)
		{
			ItemReference = itemRef;
			Channel = itemRef.Channel;
			Query = new QueryParameters();
			if (query != null)
				Query.Add(query);
		}

		/// <summary>Gets the item, or null for a URL that names none.</summary>
		public ItemRef ItemReference { get; private set; }

		/// <summary>Gets the channel of the URL, also when it names no known item.</summary>
		internal Channel Channel { get; private set; }

		public QueryParameters Query { get; private set; }
		public bool IsFriendlyUrl { get; private set; }
		public bool UseFriendlyNames { get; set; } = true;
		public bool UseXmlEncoding { get; set; } = true;
		public bool UseUriEscaping { get; set; } = true;
		public bool IsLocalFile => ItemReference == null;
		public bool IsCms => Url.AbsolutePath.StartsWith("/cms/", StringComparison.OrdinalIgnoreCase);
		public Uri BaseUrl => new Uri((url ?? RequestUrl).GetLeftPart(UriPartial.Authority) + "/");
		public Uri Url => url ?? new Uri(BaseUrl, Build(false, false));

		/// <summary>Gets the current request's URL, or http://localhost/ outside a request.</summary>
		static Uri RequestUrl => HttpContext.Current?.Request.Url ?? new Uri("http://localhost/");

		void Parse(Uri address)
		{
			url = address;
			Query = QueryParameters.Parse(address.Query);
			Site site = Site.Current;
			if (site == null || site.Startup.State != SiteStartupState.Open)
				return;

			string path = Uri.UnescapeDataString(address.AbsolutePath);
			foreach (Channel ch in site.Channels.Where(c => c.DefaultDocument.Equals(path.TrimStart('/'), StringComparison.OrdinalIgnoreCase)))
			{
				string id = Query[ch.IdParameter];
				ItemRef itemRef = id == null ? new ItemRef(ch, ch.RootNumber) : new ItemRef(ch, id);
				if (Channel == null || ch.Items.Any(i => i.Number == itemRef.Number))
				{
					Channel = ch;
					ItemReference = itemRef;
				}
			}
			if (Channel != null)
				return;

			StringComparison comparison = site.Channels.FriendlyNames.CompareCaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
			string[] parts = path.Trim('/').Split('/');
			Channel = parts.Length > 2 ? null : site.Channels.FirstOrDefault(c => parts[0].Equals(c.FriendlyName, comparison));
			if (Channel == null)
				return;

			CmsItem item = parts.Length == 1
				? Channel.Items.FirstOrDefault(i => i.Number == Channel.RootNumber)
				: Channel.Items.FirstOrDefault(i => i.FriendlyName != null && (parts[1].Equals(i.FriendlyName, comparison)
					|| parts[1].Equals(i.FriendlyName + "." + i.FileType.FileExtension, comparison)));
			if (item != null)
			{
				ItemReference = new ItemRef(Channel, item.Number);
				IsFriendlyUrl = true;
			}
		}

		string Build(bool absolute, bool xmlEncode, bool normal = false)
		{
			ItemInfo info = ItemReference == null ? null : Site.Current.Cms.GetItemInfoByNumber(ItemReference.Number);
			Channel ch = ItemReference?.Channel ?? info?.Channel;
			if (ch == null)
				return url == null ? "" : absolute ? url.ToString() : url.PathAndQuery;

			QueryParameters query = new QueryParameters();
			query.Add(Query);
			string path;
			if (!normal && info?.AssetFolder != null && info.AssetPath != null)
			{
				path = info.AssetFolder.Url + "/" + info.AssetPath;
				query.Remove(ch.IdParameter);
			}
			else if (!normal && UseFriendlyNames && ch.UseFriendlyNames && info?.FriendlyName != null && ch.FriendlyName != null)
			{
				path = "/" + ch.FriendlyName + "/" + info.FriendlyName;
				query.Remove(ch.IdParameter);
			}
			else
			{
				path = "/" + ch.DefaultDocument;
				if (ItemReference.Number > 0)
				{
					query.Remove(ch.IdParameter);
					QueryParameters first = new QueryParameters();
					first[ch.IdParameter] = ItemReference.Number.ToString();
					first.Add(query);
					query = first;
				}
			}

			if (UseUriEscaping)
				path = Uri.EscapeUriString(path);
			string queryString = query.ToString(xmlEncode);
			if (queryString.Length > 0)
				path += "?" + queryString;
			return absolute ? new Uri(BaseUrl, path).ToString() : path;
		}

		/// <summary>Gets the URL: the asset URL of an asset item, else the friendly or the normal URL, with the query.</summary>
		public string ToString(bool absolute)
		{
			return Build(absolute, UseXmlEncoding);
		}

		public override string ToString()
		{
			return ToString(false);
		}

		/// <summary>Gets the normal URL (/DefaultDocument?id=N), not XML-encoded.</summary>
		internal string NormalUrl(bool absolute)
		{
			return Build(absolute, false, true);
		}

		/// <summary>Gets the absolute URL, not XML-encoded.</summary>
		internal string Address => Build(true, false);

		public override bool Equals(object obj)
		{
			return obj is Locator other && other.Address.Equals(Address, StringComparison.OrdinalIgnoreCase);
		}

		public override int GetHashCode()
		{
			return Address.ToLowerInvariant().GetHashCode();
		}
	}
}
