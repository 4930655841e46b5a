// Stand-in for the CMS (not part of the bridge): tools, statistics and the skin's embedded resources.
using System;
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace Zalratec.Tools
{
	/// <summary>SXML helpers.</summary>
	public static class SXML
	{
		public static string XmlEncode(string text)
		{
			return SecurityElement.Escape(text);
		}
	}

	/// <summary>Settings of the WinForms test host, from the current user's registry.</summary>
	public static class UserSettings
	{
		static string keyPath;

		public static void Open(string path)
		{
			keyPath = path;
		}

		public static bool GetBool(string name, bool defaultValue)
		{
			object value = Registry.CurrentUser.OpenSubKey(keyPath)?.GetValue(name);
			return value == null ? defaultValue : Convert.ToBoolean(value);
		}
	}

	/// <summary>A set of resources chosen by a filter.</summary>
	public class Resource
	{
		public Resource(string filter)
		{
			Filter = filter;
		}

		public string Filter { get; }
	}
}

namespace Zalratec.Core.Statistics
{
	/// <summary>Visit statistics.</summary>
	public static class Statistics
	{
		/// <summary>The session timeout in minutes; -1 until known.</summary>
		public static int Timeout = -1;
	}
}

namespace Zalratec.Resources.CoolSkin
{
	/// <summary>The skin's files, embedded from stubs/res (placeholders).</summary>
	public static class Resource
	{
		/// <summary>Loads a file by its path under res/; a missing one throws FileNotFoundException.</summary>
		public static byte[] LoadBytes(string path)
		{
			using (Stream stream = typeof(Resource).Assembly.GetManifestResourceStream("res/" + path.Replace('\\', '/')))
			{
				if (stream == null)
					throw new FileNotFoundException("Resource not found: " + path);
				MemoryStream data = new MemoryStream();
				stream.CopyTo(data);
				return data.ToArray();
			}
		}
	}
}
