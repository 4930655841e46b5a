// Stand-in for the CMS (not part of the bridge): base types, exceptions and per-request state.
using System;
using System.Collections;
using System.Web;

namespace Zalratec.Base
{
	/// <summary>Facts about the process the CMS runs in.</summary>
	public static class General
	{
		/// <summary>This host has no manager application domain.</summary>
		public static bool IsManagerAppDomain => false;

		/// <summary>This host is never the WinForms test host.</summary>
		public static bool IsHostedInWinForm => false;
	}

	/// <summary>Error numbers of the bridge's start and request errors.</summary>
	public enum Errors
	{
		StartSiteException = 1001,
		InvalidRequest = 1002,
		RuntimeUnload = 1003
	}

	/// <summary>Error numbers of the handlers' errors.</summary>
	public enum Err
	{
		Startup = 1001,
		SiteNotLoaded = 1004,
		CouldNotMapLocationToChannel = 1005
	}

	/// <summary>Event log categories.</summary>
	public enum EventLogEvents : short
	{
		RuntimeUnload = 1
	}

	/// <summary>An error of the CMS, with its number, its HTTP status and its formatted message.</summary>
	public class ZalratecException : HttpException
	{
		/// <summary>Initializes a new instance with a message.</summary>
		public ZalratecException(string message) : base(500, message)
		{
		}

		/// <summary>Initializes a new instance with a message and its cause.</summary>
		public ZalratecException(string message, Exception innerException) : base(500, message, innerException)
		{
		}

		/// <summary>Initializes a new instance with an error number and a formatted message.</summary>
		public ZalratecException(int errorNumber, string format, params object[] args)
			: this(500, errorNumber, Format(format, args), null)
		{
		}

		/// <summary>Initializes a new instance with an error number and a formatted message.</summary>
		public ZalratecException(Enum error, string format, params object[] args)
			: this(500, Convert.ToInt32(error), Format(format, args), null)
		{
		}

		/// <summary>Initializes a new instance with an error number, a formatted message and its cause.</summary>
		public ZalratecException(Enum error, string format, Exception innerException, params object[] args)
			: this(500, Convert.ToInt32(error), Format(format, args), innerException)
		{
		}

		/// <summary>Initializes a new instance with an HTTP status.</summary>
		protected ZalratecException(int httpCode, int errorNumber, string message, Exception innerException)
			: base(httpCode, message, innerException)
		{
			ErrorNumber = errorNumber;
		}

		/// <summary>Gets the error number.</summary>
		public int ErrorNumber { get; }

		static protected string Format(string format, object[] args)
		{
			return args == null || args.Length == 0 ? format : string.Format(format, args);
		}

		/// <summary>Gets the HTTP status of an error: 404 for a missing item, 401 for denied access, else 500.</summary>
		public static void GetStatus(Exception ex, out int statusCode, out string statusDescription)
		{
			statusCode = (ex as HttpException)?.GetHttpCode() ?? 500;
			statusDescription = HttpWorkerRequest.GetStatusDescription(statusCode);
		}
	}

	/// <summary>Access to an item or channel was denied.</summary>
	public class SecurityException : ZalratecException
	{
		/// <summary>Initializes a new instance with a formatted message.</summary>
		public SecurityException(string format, params object[] args) : base(401, 401, Format(format, args), null)
		{
		}
	}

	/// <summary>The item asked for does not exist.</summary>
	public class ItemNotFoundException : ZalratecException
	{
		/// <summary>Initializes a new instance with a formatted message.</summary>
		public ItemNotFoundException(string format, params object[] args) : base(404, 404, Format(format, args), null)
		{
		}

		/// <summary>Gets or sets the URL that was asked for.</summary>
		public string Path { get; set; }
	}

	/// <summary>An error while rendering, wrapping its cause.</summary>
	public class RuntimeException : ZalratecException
	{
		/// <summary>Initializes a new instance wrapping its cause.</summary>
		public RuntimeException(Exception innerException)
			: base(innerException.Message, innerException)
		{
		}
	}

	/// <summary>Maps unnamed URL parameters to named ones.</summary>
	public static class UrlParameterMappings
	{
		/// <summary>Gives unnamed query values (as in "?5") the id parameter's name.</summary>
		public static void RewriteUnnamedParams(Core.Locator locator)
		{
			if (locator.ItemReference == null || locator.ItemReference.Channel == null)
				return;

			string[] unnamed = locator.Query.GetValues(null);
			if (unnamed == null || locator.Query[locator.ItemReference.Channel.IdParameter] != null)
				return;

			locator.Query.Remove(null);
			locator.Query[locator.ItemReference.Channel.IdParameter] = unnamed[0];
		}
	}

	/// <summary>Stores values for the current request or thread.</summary>
	public interface IStateContextProvider
	{
		/// <summary>Gets the values of the current context.</summary>
		IDictionary Items { get; }
	}

	/// <summary>The per-request state of the CMS.</summary>
	public static class StateContext
	{
		[ThreadStatic]
		static Hashtable threadItems;

		/// <summary>Gets or sets where the values are kept; without a provider, per thread.</summary>
		public static IStateContextProvider ContextProvider { get; set; }

		/// <summary>Gets the values of the current context.</summary>
		public static IDictionary Items
		{
			get
			{
				IDictionary items = ContextProvider?.Items;
				return items ?? (threadItems ?? (threadItems = new Hashtable()));
			}
		}
	}
}
