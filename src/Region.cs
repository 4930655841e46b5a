using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using Zalratec.Base;
using Zalratec.Core;
using Zalratec.Security;

namespace Zalratec.AspNet.Bridge
{
	/// <summary>
	/// An ASP.NET control that renders segment based SXML, as part of a (r)aspx page.
	/// </summary>
	[DefaultProperty("Text")]
	[ToolboxData("<{0}:region runat=\"server\"></{0}:region>")]
	[ParseChildren(false)]
	public class Region : WebControl
	{
		private string _innerXml;
		private string _location;

		/// <summary>
		/// A reference to a specific item to be used as context item. Can be null, 0, a VPP path, or an identity.
		/// </summary>
		/// <value></value>
		[Bindable(true)]
		[Category("Appearance")]
		[DefaultValue("")]
		public string Location
		{
			get { return _location; }

			set { _location = value; }
		}

		/// <summary>The SXML to render.</summary>
		[Bindable(true)]
		[Category("Appearance")]
		[DefaultValue("")]
		public string InnerXml
		{
			get { return _innerXml; }

			set { _innerXml = value; }
		}

		/// <summary>Renders the specified output.</summary>
		/// <param name="output">The output stream to render on.</param>
		protected override void Render(HtmlTextWriter output)
		{
			if (DesignMode)
			{
				output.Write("[SXML Code]");

				return;
			}

			if (Zalratec.Core.Site.Current == null)
			{
				throw new ArgumentNullException("No current site");
			}

			Channel channel = Zalratec.Core.Site.Current.Channels.DefaultChannel;

			string text = InnerXml;

			// Text with no '<', '{' or space is treated as base64-encoded UTF-16. If decoding
			// fails, the text is left unchanged.
			if (!String.IsNullOrEmpty(text) && text.IndexOf('<') == -1
				&& text.IndexOf('{') == -1 && text.IndexOf(' ') == -1)
			{
				// probably base64 encoded

				try
				{
					text = Encoding.Unicode.GetString(Convert.FromBase64String(text));
				}
				catch
				{
				}
			}

			if (!String.IsNullOrEmpty(text))
			{
				// wrap in <sxml> if needed

				text = XmlProcessor.WrapInSXml(null, text, WhitespaceMode.Compact, "se:region");

				// SXML output is written before the child controls, so literal markup always comes
				// first.
				output.Write(RenderSXML(text, Location).ToString());
			}

			// markup with server controls was moved into the control collection
			RenderChildren(output);
		}

		/// <summary>
		/// Renders the given SXML string as a CmsRequest.
		/// </summary>
		/// <param name="sxmlString">The SXML to render.</param>
		/// <param name="location">The item to use as context for macro expansion (or null).</param>
		/// <returns>A CmsResponse.</returns>
		private CmsResponse RenderSXML(string sxmlString, string location)
		{
			// Administrative access is held for the whole render. Impersonation is undone in
			// finally only when this call set the user.
			using (SiteAccess.AcquireAccess(SiteAccessType.Administrative))
			{
				bool changedUser = false;

				try
				{
					if (UserContext.Current == null)
					{
						SetCurrentUser();

						changedUser = true;
					}

					Locator link = GetLocation(location);
					bool linkChanged = false;

					// The cached request and engine are kept only while the region's location
					// equals the one stored for this HTTP request. With no stored location, they
					// are always rebuilt.
					if (HttpContext.Current.Items.Contains("_cmslocation"))
					{
						if (!link.Equals(HttpContext.Current.Items["_cmslocation"]))
						{
							linkChanged = true;
						}
					}
					else
					{
						linkChanged = true;
					}

					if (linkChanged)
					{
						// remove cached request and engine
						if (HttpContext.Current.Items.Contains("_cmsrequest"))
						{
							HttpContext.Current.Items.Remove("_cmsrequest");
						}

						if (HttpContext.Current.Items.Contains("_engine"))
						{
							HttpContext.Current.Items.Remove("_engine");
						}

						// store new link in httpcontext
						HttpContext.Current.Items["_cmslocation"] = link;
					}

					RenderEngine engine = GetEngine(Page, link);

					// temporarily change engine's template
					engine.Settings.RenderTemplate = RenderTemplate.Create(sxmlString);
					// Each region gets a fresh response, so output from earlier regions rendered
					// on the shared engine is not repeated.
					engine.Response = new CmsResponse(engine.Request);

					engine.Render();

					return engine.Response;
				}
				finally
				{
					if (changedUser)
					{
						UserContextBase.UndoImpersonation();
					}
				}
			}
		}

		/// <summary>
		/// Sets the current user (using the ASP.NET Context).
		/// </summary>
		internal static void SetCurrentUser()
		{
			HttpContext current = HttpContext.Current;

			// Requests with no context, no user or an empty identity name render as the guest
			// user.
			if (current == null || current.User == null || String.IsNullOrEmpty(current.User.Identity.Name))
			{
				UserContext.SetGuestUser();
			}
			else
			{
				// A guest context is set first, so a user context exists while the membership
				// lookup runs.
				if (UserContext.Current == null)
				{
					UserContext.SetGuestUser();
				}

				// This throws when the membership provider cannot resolve the name; rendering does
				// not fall back to guest.
				IUser user = (IUser) System.Web.Security.Membership.GetUser(current.User.Identity.Name);

				if (user == null)
				{
					throw new Zalratec.Base.SecurityException("The membership provider was unable to resolve the user '{0}'.",
						current.User.Identity.Name);
				}

				UserContextBase.SetCurrent(new UserContext(new UserProfile(user)));
			}
		}

		/// <summary>
		/// Gets the engine to use for rendering regions.
		/// </summary>
		/// <param name="page">The page that will host the rendered data.</param>
		/// <param name="location">The location to use to determine if the rendering engine should be switched.</param>
		/// <returns>A RenderEngine.</returns>
		internal static RenderEngine GetEngine(Page page, Locator location)
		{
			// At most one engine is created per HTTP request and cached in Items["_engine"].
			// Removing that entry forces a new one.
			if (!(HttpContext.Current.Items.Contains("_engine")))
			{
				// cache new engine on httpcontext

				CreateEngine(page, location);
			}

			return HttpContext.Current.Items["_engine"] as RenderEngine;
		}

		/// <summary>
		/// Creates a new engine and caches it in the HttpContext.
		/// </summary>
		/// <param name="page">The page that will host the rendered data (may be null).</param>
		/// <param name="location">The item to use as context for macro expansion.</param>
		internal static void CreateEngine(Page page, Locator location)
		{
			using (SiteAccess.AcquireAccess(SiteAccessType.Administrative))
			{
				RenderSettings settings = new RenderSettings();

				settings.Impersonate = false;

				if (location == null)
				{
					location = GetLocation(null);
				}

				// The engine renders in the channel of the location's item reference, not always
				// the default channel.
				RenderEngine engine = new RenderEngine(location.ItemReference.Channel, GetCmsRequest(location), settings);

				try
				{
					engine.Open();
				}
				catch (ItemNotFoundException)
				{
					throw new ItemNotFoundException("Region cannot be rendered: item not found");
				}

				HttpContext.Current.Items["_engine"] = engine;
			}
		}

		/// <summary>
		/// Gets the cms request that will be used for rendering a region.
		/// </summary>
		/// <param name="location">The item to use as context for macro expansion.</param>
		/// <returns>A CmsRequest.</returns>
		internal static CmsRequest GetCmsRequest(Locator location)
		{
			CmsRequest request;

			// The request is built once per HTTP request, so the URL parse, query copy and event
			// wiring happen only once.
			if (!HttpContext.Current.Items.Contains("_cmsrequest"))
			{
				// strip vp prefix from link

				string prefix = Zalratec.Core.Site.Current.Settings.GetStringValue("", "VirtualPathPrefix", "cmsvp");

				try
				{
					// The prefix segment is removed from the request URL, e.g. "/cmsvp/news/page"
					// becomes "/news/page". If that resolves to an item, it overrides the given
					// location; parse errors keep the given location.
					Locator newLink = new Locator(HttpContext.Current.Request.Url.AbsoluteUri.Replace("/" + prefix + "/", "/"));

					if (newLink != null && newLink.ItemReference != null)
					{
						location = newLink;
					}
				}
				catch
				{
				}

				// copy querystring

				foreach (string key in HttpContext.Current.Request.QueryString.AllKeys)
				{
					location.Query.Add(key, HttpContext.Current.Request.QueryString[key]);
				}

				// cache new cms request on httpcontext

				request = new SimpleCmsRequest(location);
				request.IsInternal = true;
				request.MetaData["X-Requested-By"] = "ASP.NET";

				request.Client.WriteClientState += new EventHandler<WriteClientStateEventArgs>(Client_WriteClientState);
				request.Client.RequestClientState += new EventHandler<RequestClientStateEventArgs>(Client_RequestClientState);
			}
			else
			{
				// reuse cms request from httpcontext

				request = HttpContext.Current.Items["_cmsrequest"] as CmsRequest;
			}

			// On reuse this writes the same object back; it has no effect.
			HttpContext.Current.Items["_cmsrequest"] = request;

			// This runs on every call, so state added to HttpContext.Items after the request was
			// built still reaches request.State. Existing keys are overwritten.
			TransferState(request);

			return request;
		}

		/// <summary>
		/// Requests the client state.
		/// </summary>
		private static void Client_RequestClientState(object sender, RequestClientStateEventArgs e)
		{
			switch (e.Type)
			{
				// None is stored in session state, the same as Session.
				case ClientStateType.None:
				case ClientStateType.Session:

					e.Value = HttpContext.Current.Session[e.Key];

					break;

				case ClientStateType.Persistent:

					HttpCookie cookie = HttpContext.Current.Request.Cookies[e.Key];

					if (cookie != null)
					{
						e.Value = cookie.Value;
					}

					break;
			}
		}

		/// <summary>
		/// Occurs when the CmsRequest.Response writes client state.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The WriteClientStateEventArgs instance containing the event data.</param>
		private static void Client_WriteClientState(object sender, WriteClientStateEventArgs e)
		{
			HttpContext current = HttpContext.Current;

			switch (e.Type)
			{
				case ClientStateType.None:
				case ClientStateType.Session:

					current.Session[e.Key] = e.Value;

					break;

				case ClientStateType.Persistent:

					HttpCookie cookie = new HttpCookie(e.Key, (string) e.Value);

					if (e.Options != null)
					{
						if (e.Options.ExpireDate.HasValue)
						{
							// Expiry is copied only when it is later than DateTime.MinValue.
							// Otherwise the cookie is a browser-session cookie.
							if (e.Options.ExpireDate.Value > DateTime.MinValue)
							{
								cookie.Expires = e.Options.ExpireDate.Value;
							}
						}

						if (!String.IsNullOrEmpty(e.Options.CookiePath))
						{
							cookie.Path = e.Options.CookiePath;
						}
					}

					Factory.SetCookieDefaults(cookie, e.Options);

					current.Response.Cookies.Add(cookie);

					break;
			}
		}

		/// <summary>
		/// Transfers Cms request state to ASP.NET VPP request state.
		/// </summary>
		/// <param name="request">The request the state is part of.</param>
		private static void TransferState(CmsRequest request)
		{
			System.Collections.IDictionary state = HttpContext.Current.Items;

			foreach (object key in state.Keys)
			{
				request.State[key] = state[key];
			}
		}

		/// <summary>
		/// Gets the location associated with the current http context.
		/// </summary>
		/// <param name="reference">The reference for the location that should be created, if not null.</param>
		/// <returns>A Link.</returns>
        internal static Locator GetLocation(string reference)
		{
			// With a null reference, a location stored by Master or an earlier region takes
			// precedence over the root fallback.
			if (reference == null && HttpContext.Current.Items.Contains("_cmslocation"))
			{
				return (HttpContext.Current.Items["_cmslocation"] as Locator);
			}

			Locator link = null;

			if (reference == null)
			{
				link = new Locator(Zalratec.Core.Site.Current.Channels.DefaultChannel.RootNumber);
			}
			else
			{
				// A purely numeric reference such as "42" is treated as an item number. Anything
				// else is parsed as a path or identity.
				if (Int32.TryParse(reference, out int number))
				{
					link = new Locator(number);
				}
				else
				{
					link = new Locator(reference);
				}
			}

			if (link == null)
			{
				link = new Locator(Zalratec.Core.Site.Current.Channels.DefaultChannel.RootNumber);
			}

			return link;
		}

		/// <summary>
		/// Receives a reference to an unknown ASP.NET server control object that was parsed as a child of the current server control.
		/// </summary>
		/// <param name="obj">A reference to an unknown ASP.NET server control type.</param>
		protected override void AddParsedSubObject(object obj)
		{
			// AddParsedSubObject is called once for each object when parsing the tags.
			// The first time it is called is when you have all the ASP.NET tags and controls up to the opening tags of inner elements.
			// (that is why no controls work at this time because none have been added - you can only use literals).

			if (this.HasControls()) // if the literal-fail code was executed;
			{
				base.AddParsedSubObject(obj); // control collection is never touched
				return;
			}

			// The first literal becomes InnerXml. A later literal that arrives before any control
			// replaces it.
			if (obj is LiteralControl)
			{
				InnerXml = (((LiteralControl) obj).Text);

				return;
			}

			// When a real control arrives, any pending InnerXml moves into the control collection
			// as a literal and InnerXml is cleared. From then on, HasControls routes everything to
			// the base.
			string currentText = InnerXml;

			if (!String.IsNullOrEmpty(currentText))
			{
				InnerXml = String.Empty;

				base.AddParsedSubObject(new LiteralControl(currentText));
			}

			base.AddParsedSubObject(obj);
		}
	}
}
