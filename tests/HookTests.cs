/*
 * Integration tests that send real HTTP requests to a served site and check what the request hooks
 * do with them. They cover rewrite rules and their redirect statuses, moving item URLs to friendly
 * URLs, asset items, conditional GETs on static files, the session cookie, cookie consent, single
 * sign-on and reloading the site definition. HookTests and CookiePolicyTests each share one Site
 * fixture across their facts, so every fact in a class sees the same site.xml and file tree.
 * RestartTests starts its own server because it rewrites site.xml while running.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using Xunit;

namespace Bridge.Tests
{
	public class HookTests : IClassFixture<HookTests.Site>
	{
		/// <summary>
		/// The rules cover each redirect status the tests check, plus one rule whose channel code
		/// NONE matches no declared channel. Items 3 (browse=0), 4 (FileExtensionInName) and 20 (on
		/// a secure channel) are the cases where the friendly URL is not enforced or is matched
		/// with its extension. The three asset folders share one url but differ in type, and the
		/// type decides whether the file is served or redirected to.
		/// </summary>
		const string SiteXml = @"<site>
  <setting name=""EnforceFriendlyName"" value=""true"" />
  <filetype extension=""htm"" mime=""text/html"" />
  <filetype extension=""txt"" mime=""text/plain"" />
  <assetFolder name=""files"" type=""DefaultAsset"" url=""/files"" />
  <assetFolder name=""stream"" type=""StreamingAssetOnMachine"" url=""/files"" />
  <assetFolder name=""far"" type=""RedirectAsset"" url=""/files"" />
  <rule path=""/old"" item=""2"" channel=""WEB"" status=""301"" query=""true"" />
  <rule path=""/go"" url=""/en/start?from=go"" status=""302"" query=""true"" />
  <rule path=""/lost"" item=""2"" channel=""NONE"" status=""301"" />
  <rule path=""/s303"" url=""/en/start"" status=""303"" />
  <rule path=""/s307"" url=""/en/start"" status=""307"" />
  <rule path=""/s308"" url=""/en/start"" status=""308"" />
  <channel code=""WEB"" friendlyName=""en"" root=""1"">
    <item number=""1"" friendlyName=""start"">Start</item>
    <item number=""2"" friendlyName=""about"">About</item>
    <item number=""3"" friendlyName=""hidden"" browse=""0"">Hidden</item>
    <item number=""4"" friendlyName=""page"" friendlyNameType=""FileExtensionInName"">Page</item>
    <item number=""5"" friendlyName=""manual"" assetFolder=""files"" assetPath=""a.txt"" />
    <item number=""6"" friendlyName=""movie"" assetFolder=""stream"" assetPath=""a.txt"" />
    <item number=""7"" friendlyName=""remote"" assetFolder=""far"" assetPath=""a.txt"" />
  </channel>
  <channel code=""AIM"" friendlyName=""aim"" root=""10"">
    <item number=""10"" friendlyName=""doc"" assetFolder=""files"" assetPath=""a.txt"">Kept in the CMS</item>
  </channel>
  <channel code=""MEMBERS"" friendlyName=""members"" root=""20"" secure=""true"">
    <item number=""20"" friendlyName=""home"">Members only</item>
  </channel>
  <user id=""1"" name=""anna"" token=""anna-token"" />
</site>";

		public class Site : Server
		{
			public Site() : base(SiteXml)
			{
				Directory.CreateDirectory(Path.Combine(Root, "files"));
				File.WriteAllText(Path.Combine(Root, "files", "a.txt"), "Asset file");
				// The fixed UTC write time is what UnchangedStaticFileAnswersNotModified compares
				// against. Changing it means changing that test's header dates as well.
				File.SetLastWriteTimeUtc(Path.Combine(Root, "files", "a.txt"), new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc));
			}
		}

		readonly Server server;

		public HookTests(Site server)
		{
			this.server = server;
		}

		/// <summary>
		/// Returns the Location header as it was sent, relative or absolute, or null when there is
		/// none. OriginalString keeps relative values such as /en/about?a=1 unresolved against
		/// BaseUrl.
		/// </summary>
		static string Location(HttpResponseMessage response)
		{
			return response.Headers.Location?.OriginalString;
		}

		[Fact]
		public void RewriteRuleRedirectsToItsItemWithItsStatusAndTheQuery()
		{
			// Rule /old points at item 2 with query="true", so the incoming a=1 is appended to the
			// item's friendly URL /en/about.
			var response = server.Get("/old?a=1");

			Assert.Equal(HttpStatusCode.MovedPermanently, response.StatusCode);
			Assert.Equal("/en/about?a=1", Location(response));
			Assert.Contains("<title>Moved permanently</title>", Server.Body(response));
			// The /go target already has a query, so the request's b=2 is joined to it with &
			// rather than with a second ?.
			Assert.Equal("/en/start?from=go&b=2", Location(server.Get("/go?b=2")));
		}

		[Theory]
		[InlineData("/go", 302, "Found")]
		[InlineData("/s303", 303, "See Other")]
		[InlineData("/s307", 307, "Temporary redirect")]
		[InlineData("/s308", 308, "Permanent redirect")]
		public void RewriteRuleBodyNamesItsStatus(string path, int status, string text)
		{
			// The status code comes from the rule's status attribute and the body's title text
			// follows it. For example, /s307 answers 307 with the title Temporary redirect.
			var response = server.Get(path);

			Assert.Equal(status, (int) response.StatusCode);
			Assert.Contains("<title>" + text + "</title>", Server.Body(response));
		}

		[Fact]
		public void RewriteRuleWithAnUnknownChannelLeavesTheRequestAlone()
		{
			// No channel NONE is declared, so the rule does not apply and the request falls
			// through to normal handling, which finds nothing at /lost.
			Assert.Equal(HttpStatusCode.NotFound, server.Get("/lost").StatusCode);
		}

		[Fact]
		public void NormalUrlOfAnItemIsMovedToItsFriendlyUrl()
		{
			// cms.ashx?id=2 addresses item 2 by number. With EnforceFriendlyName on, id is dropped
			// and the other parameters are kept, giving /en/about?x=1. That Location is absolute
			// on BaseUrl, unlike the relative Location of rewrite rules.
			var response = server.Get("/cms.ashx?id=2&x=1");

			Assert.Equal(HttpStatusCode.MovedPermanently, response.StatusCode);
			Assert.Equal(server.BaseUrl + "/en/about?x=1", Location(response));
		}

		[Fact]
		public void FriendlyUrlIsNotEnforcedForPostsHiddenItemsOrGuestsOnSecureChannels()
		{
			// A POST to the numbered URL is answered in place with the item's content instead of
			// being moved.
			var post = server.Send(HttpMethod.Post, "/cms.ashx?id=2", new StringContent("a=1", Encoding.ASCII, "application/x-www-form-urlencoded"));
			Assert.Equal(HttpStatusCode.OK, post.StatusCode);
			Assert.Equal("About", Server.Body(post));

			// Item 3 has browse=0, and item 20 sits on the secure MEMBERS channel with no
			// signed-in user. The assertions only rule out a 301, whatever else is answered.
			Assert.NotEqual(HttpStatusCode.MovedPermanently, server.Get("/cms.ashx?id=3").StatusCode);
			Assert.NotEqual(HttpStatusCode.MovedPermanently, server.Get("/cms.ashx?id=20").StatusCode);
		}

		[Fact]
		public void FriendlyUrlWithTheExtensionMatchesOnlyWhenTheItemSaysSo()
		{
			// Item 4 uses FileExtensionInName, so /en/page.htm is its URL. Item 2 does not, so the
			// .htm form is redirected to the extensionless one.
			Assert.Equal("Page", Server.Body(server.Get("/en/page.htm")));
			Assert.Equal(server.BaseUrl + "/en/about", Location(server.Get("/en/about.htm")));
		}

		[Fact]
		public void AssetItemsServeOrRedirectToTheirFile()
		{
			// The DefaultAsset and StreamingAssetOnMachine folders both return the file's content.
			// The RedirectAsset folder answers 302 to the folder url joined with the asset path.
			Assert.Equal("Asset file", Server.Body(server.Get("/en/manual")));
			Assert.Equal("Asset file", Server.Body(server.Get("/en/movie")));
			var remote = server.Get("/en/remote");
			Assert.Equal(HttpStatusCode.Found, remote.StatusCode);
			Assert.Equal(server.BaseUrl + "/files/a.txt", Location(remote));
			// Item 10 has an asset folder too, yet its own text is returned rather than the file.
			Assert.Equal("Kept in the CMS", Server.Body(server.Get("/aim/doc")));
		}

		[Fact]
		public void UnchangedStaticFileAnswersNotModified()
		{
			// The first header equals the file's write time set by the fixture, giving 304. One
			// second earlier is older than the file, giving 200.
			Assert.Equal(HttpStatusCode.NotModified, server.Get("/files/a.txt", "If-Modified-Since: Wed, 01 Jan 2020 00:00:00 GMT").StatusCode);
			Assert.Equal(HttpStatusCode.OK, server.Get("/files/a.txt", "If-Modified-Since: Tue, 31 Dec 2019 23:59:59 GMT").StatusCode);
		}

		[Fact]
		public void SessionCookieIsSetOnceWhenThereIsNoCookiePolicy()
		{
			// Without a cookie policy, the first response sets a new session cookie whose header
			// is longer than 40 characters. A request that already carries a session cookie gets
			// no new one.
			var first = server.Get("/en/start");
			var next = server.Get("/en/start", "Cookie: ZalratecSession=abc");

			Assert.Contains(Server.Cookies(first), c => c.StartsWith("ZalratecSession=") && c.Length > 40);
			Assert.DoesNotContain(Server.Cookies(next), c => c.StartsWith("ZalratecSession="));
		}

		[Fact]
		public void SingleSignOnTokenIsStoredOnlyForAUser()
		{
			// The first posted token equals the token of the user declared in site.xml, so it is
			// stored in the SSO cookie and the body is OK. An unknown token answers FAILED.
			var ok = server.Send(HttpMethod.Post, "/en/start", new StringContent("__zalratec_singlesignon_token_setcookie=anna-token", Encoding.ASCII, "application/x-www-form-urlencoded"));
			var failed = server.Send(HttpMethod.Post, "/en/start", new StringContent("__zalratec_singlesignon_token_setcookie=other", Encoding.ASCII, "application/x-www-form-urlencoded"));

			Assert.Equal("OK", Server.Body(ok));
			Assert.Contains(Server.Cookies(ok), c => c.StartsWith("ZalratecSsoToken=anna-token"));
			Assert.Equal("FAILED", Server.Body(failed));
		}

		[Fact]
		public void SingleSignOnCookieSignsTheUserIn()
		{
			// On the secure members channel a known token in the SSO cookie signs the user in and
			// the page is served, while an unknown token gets 302 instead.
			var response = server.Get("/members/home", "Cookie: ZalratecSsoToken=anna-token");

			Assert.Equal(HttpStatusCode.OK, response.StatusCode);
			Assert.Equal("Members only", Server.Body(response));
			Assert.Equal(HttpStatusCode.Found, server.Get("/members/home", "Cookie: ZalratecSsoToken=other").StatusCode);
		}
	}

	/// <summary>
	/// A second site with the cookie policy on and the URL rewriter off, so one fixture covers both
	/// settings.
	/// </summary>
	public class CookiePolicyTests : IClassFixture<CookiePolicyTests.Site>
	{
		public class Site : Server
		{
			public Site() : base(@"<site>
  <setting name=""cookiepolicy.enabled"" value=""true"" />
  <setting name=""urlrewriter.enabled"" value=""false"" />
  <filetype extension=""htm"" mime=""text/html"" />
  <rule path=""/old"" url=""/en/start"" status=""301"" />
  <channel code=""WEB"" friendlyName=""en"" root=""1"">
    <item number=""1"" friendlyName=""start"">Start</item>
  </channel>
</site>")
			{
			}
		}

		readonly Server server;

		public CookiePolicyTests(Site server)
		{
			this.server = server;
		}

		[Fact]
		public void SessionCookieNeedsTheChannelsConsent()
		{
			// The consent cookie value is Base64 of comma-separated name=flag pairs for the
			// channel, here WEB. Flag 1 for the session cookie lets it be set; flag 0 makes the
			// response expire the session cookie the request sent.
			string accepted = Convert.ToBase64String(Encoding.UTF8.GetBytes("ZalratecSession=1,other=0"));
			string refused = Convert.ToBase64String(Encoding.UTF8.GetBytes("ZalratecSession=0"));

			Assert.Contains(Server.Cookies(server.Get("/en/start", "Cookie: ZalratecCookiePolicy_WEB=" + accepted)), c => c.StartsWith("ZalratecSession=") && c.Length > 40);
			string deleted = Server.Cookies(server.Get("/en/start", "Cookie: ZalratecCookiePolicy_WEB=" + refused + "; ZalratecSession=abc")).Single(c => c.StartsWith("ZalratecSession="));
			Assert.StartsWith("ZalratecSession=;", deleted);
			Assert.Contains("expires=", deleted);
			// With no consent cookie at all, the session cookie is also answered with an empty
			// value, so consent must be given rather than only refusal being honoured.
			Assert.StartsWith("ZalratecSession=;", Server.Cookies(server.Get("/en/start")).Single(c => c.StartsWith("ZalratecSession=")));
		}

		[Fact]
		public void RewriteRulesAreOffWhenTheSettingSaysSo()
		{
			// The /old rule is declared, but with the rewriter off it is ignored and the path is
			// not found.
			Assert.Equal(HttpStatusCode.NotFound, server.Get("/old").StatusCode);
		}
	}

	/// <summary>
	/// Uses its own server rather than a fixture because the test rewrites site.xml while the
	/// server runs.
	/// </summary>
	public class RestartTests
	{
		const string SiteXml = @"<site>
  <filetype extension=""htm"" mime=""text/html"" />
  <channel code=""WEB"" friendlyName=""en"" root=""1"">
    <item number=""1"" friendlyName=""start"">{0}</item>
  </channel>
</site>";

		[Fact]
		public void SiteRestartsOnceSiteXmlIsFixedAndReloadsWhenItChanges()
		{
			// "<site>" is unclosed XML, so the site fails to start and requests answer 500 until a
			// valid file is written.
			using var server = new Server("<site>");
			Assert.Equal(HttpStatusCode.InternalServerError, server.Get("/en/start").StatusCode);

			server.WriteSite(string.Format(SiteXml, "First"));
			// The very next request after a valid site.xml is written already serves the site,
			// without restarting the server process.
			Assert.Equal("First", Server.Body(server.Get("/en/start")));

			server.WriteSite(string.Format(SiteXml, "Second"));
			string body = null;
			// A changed site.xml is not picked up immediately, so the test polls every 250 ms for
			// up to 40 tries, about ten seconds, and stops as soon as the new content appears.
			for (int i = 0; i < 40 && body != "Second"; i++)
			{
				Thread.Sleep(250);
				body = Server.Body(server.Get("/en/start"));
			}
			Assert.Equal("Second", body);
		}
	}
}
