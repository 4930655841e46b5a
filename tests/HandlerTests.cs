/*
 * Integration tests that start a server from a site.xml string, send it HTTP requests and check
 * status codes, Location headers, bodies and cookies. HandlerTests share one server built from the
 * nested Site fixture, so its state, such as session modes per item, carries over between those
 * tests. The tests in ErrorsLeftToAspNetTests each build and dispose a server of their own with a
 * smaller site.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using Xunit;

namespace Bridge.Tests
{
	/// <summary>
	/// xUnit creates one Site for the whole class and passes it to each test's constructor, so
	/// every test here runs against the same server.
	/// </summary>
	public class HandlerTests : IClassFixture<HandlerTests.Site>
	{
		public class Site : Server
		{
			/// <summary>
			/// Item 4 is requested only by the session test, because its first render within this
			/// shared fixture is what that test checks. Channel VIP is secure but has no loginUrl
			/// of its own.
			/// </summary>
			public Site() : base(@"<site>
  <filetype extension=""htm"" mime=""text/html"" />
  <sessionExcluded contentType=""feed"" />
  <channel code=""WEB"" friendlyName=""en"" root=""1"" errorPage=""3"" loginUrl=""/en/login"">
    <item number=""1"" friendlyName=""start"">Start</item>
    <item number=""2"" friendlyName=""news"" contentType=""feed"">News</item>
    <item number=""3"" friendlyName=""missing"">No such page</item>
    <item number=""4"" friendlyName=""visit"">Visit</item>
    <item number=""5"" friendlyName=""login"">Sign in</item>
  </channel>
  <channel code=""DOCS"" friendlyName=""docs"" root=""10"">
    <item number=""10"" friendlyName=""index"">Docs</item>
  </channel>
  <channel code=""MEMBERS"" friendlyName=""members"" root=""20"" secure=""true"" loginUrl=""/en/login"">
    <item number=""20"" friendlyName=""home"">Members only</item>
  </channel>
  <channel code=""VIP"" friendlyName=""vip"" root=""30"" secure=""true"">
    <item number=""30"" friendlyName=""lounge"">Lounge</item>
  </channel>
  <user id=""1"" name=""anna"" token=""anna-token"" />
</site>")
			{
			}
		}

		readonly Server server;

		public HandlerTests(Site server)
		{
			this.server = server;
		}

		[Fact]
		public void UnknownPathInAChannelRedirectsToItsErrorPage()
		{
			// Channel WEB has errorPage 3, whose friendlyName is "missing", so an unknown path in
			// it gets a 302 to /en/missing.
			var response = server.Get("/en/nothing-here");

			Assert.Equal(HttpStatusCode.Found, response.StatusCode);
			Assert.Equal(server.BaseUrl + "/en/missing", response.Headers.Location.OriginalString);
			// Item 99 does not exist, yet the handler is expected to send it to WEB's error page
			// too.
			Assert.Equal(server.BaseUrl + "/en/missing", server.Get("/cms.ashx?id=99").Headers.Location.OriginalString);
		}

		[Fact]
		public void UnknownPathInAChannelWithoutErrorPageAnswersNotFound()
		{
			// DOCS has no errorPage, so GetRedirectUrl gives null and the formatted 404 page is
			// served instead.
			var response = server.Get("/docs/nothing-here");

			Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
			Assert.Contains("<title>404 Not Found</title>", Server.Body(response));
			Assert.Contains("The item could not be found", Server.Body(response));
		}

		[Fact]
		public void GuestOnASecureChannelIsSentToTheChannelsLoginPageAndAMemberIsServed()
		{
			var guest = server.Get("/members/home?a=1");
			// The cookie's token matches user anna's token attribute, so single sign-on signs her
			// in before the secure channel is checked.
			var member = server.Get("/members/home", "Cookie: ZalratecSsoToken=anna-token");

			Assert.Equal(HttpStatusCode.Found, guest.StatusCode);
			// ReturnUrl carries the path and query URL-encoded: "/members/home?a=1" becomes
			// "%2fmembers%2fhome%3fa%3d1".
			Assert.Equal(server.BaseUrl + "/en/login?ReturnUrl=%2fmembers%2fhome%3fa%3d1", guest.Headers.Location.OriginalString);
			Assert.Equal("Members only", Server.Body(member));
			// Item 30 belongs to VIP, which has no loginUrl, yet the expected redirect is
			// /en/login.
			Assert.Equal(server.BaseUrl + "/en/login?ReturnUrl=%2fcms.ashx%3fid%3d30", server.Get("/cms.ashx?id=30").Headers.Location.OriginalString);
		}

		[Fact]
		public void GuestsJsonOrBasicAuthRequestToASecureChannelAnswersUnauthorized()
		{
			var json = server.Send(HttpMethod.Get, "/members/home", new ByteArrayContent(new byte[0]), "Content-Type: application/json");
			// Any Authorization header that starts with "Basic " counts, whatever its credentials.
			var basic = server.Get("/members/home", "Authorization: Basic Z3Vlc3Q6eA==");

			Assert.Equal(HttpStatusCode.Unauthorized, json.StatusCode);
			Assert.Contains("<h1>Authorization Required</h1>", Server.Body(json));
			Assert.Equal(HttpStatusCode.Unauthorized, basic.StatusCode);
			Assert.Null(basic.Headers.Location);
			// Only a JSON content type or Basic credentials turn the redirect into 401; text/plain
			// still gets a 302.
			Assert.Equal(HttpStatusCode.Found, server.Send(HttpMethod.Get, "/members/home", new ByteArrayContent(new byte[0]), "Content-Type: text/plain").StatusCode);
		}

		[Fact]
		public void FirstFullRenderOfAnItemUsesSessionStateAndTheNextDoesNot()
		{
			var first = server.Get("/en/visit");
			var next = server.Get("/en/visit");

			Assert.Equal("Visit", Server.Body(first));
			Assert.Contains(Server.Cookies(first), c => c.StartsWith("ASP.NET_SessionId="));
			Assert.Equal("Visit", Server.Body(next));
			Assert.DoesNotContain(Server.Cookies(next), c => c.StartsWith("ASP.NET_SessionId="));
			// Items of content type feed are listed in sessionExcluded, so /en/news never sets a
			// session cookie.
			Assert.DoesNotContain(Server.Cookies(server.Get("/en/news")), c => c.StartsWith("ASP.NET_SessionId="));
		}

		[Fact]
		public void SkinResourcesAreServedWithTheirMimeType()
		{
			// The same file is served both under /res/ and under /cms/res/, with a query string on
			// the second path.
			foreach (string path in new[] { "/res/skin.css", "/cms/res/skin.css?v=3" })
			{
				var response = server.Get(path);
				Assert.Equal("text/css", response.Content.Headers.ContentType.MediaType);
				Assert.Contains("font-family", Server.Body(response));
			}
			var missing = server.Get("/res/none.css");
			Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
			// A missing file makes LoadBytes throw FileNotFoundException, and the body is expected
			// to hold that message alone.
			Assert.Equal("Resource not found: none.css", Server.Body(missing));
		}
	}

	public class ErrorsLeftToAspNetTests
	{
		[Fact]
		public void WithCustomErrorsOffErrorsKeepTheirStatus()
		{
			// With customerrors.enabled set to false, HandleErrors is false and errors are left to
			// ASP.NET.
			using var server = new Server(@"<site>
  <setting name=""customerrors.enabled"" value=""false"" />
  <filetype extension=""htm"" mime=""text/html"" />
  <channel code=""WEB"" friendlyName=""en"" root=""1"" defaultDocument=""page.ashx"">
    <item number=""1"" friendlyName=""start"">Start</item>
  </channel>
  <channel code=""CMS"" friendlyName=""cms"" root=""2"">
    <item number=""2"" friendlyName=""home"">Home</item>
  </channel>
</site>");

			var unknown = server.Get("/cms.ashx?id=no-such-code");
			Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
			Assert.Contains("The item could not be found", Server.Body(unknown));
		}

		[Fact]
		public void RequestThatMapsToNoChannelAnswersItsError()
		{
			using var server = new Server(@"<site>
  <filetype extension=""htm"" mime=""text/html"" />
  <channel code=""WEB"" friendlyName=""en"" root=""1"" defaultDocument=""page.ashx"">
    <item number=""1"" friendlyName=""start"">Start</item>
  </channel>
</site>");

			var response = server.Get("/cms.ashx?id=1");
			// Only WEB exists here, and the request is expected to fail with 500 because it maps
			// to no channel.
			Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
			Assert.Contains("could not be mapped to a channel", Server.Body(response));
		}
	}
}
