/*
 * Tests ASP.NET pages rendered for CMS items. It covers an item whose file type is aspx being
 * compiled, items whose transferPage hands rendering to a page on disk, and the master, region and
 * item controls such pages use. All facts share one Site fixture, which writes Bare.master,
 * Bare.aspx and Control.aspx into Root; Example.aspx is not written here and is expected among the
 * files Server copies from web/. The client keeps no cookies, so a response's cookies are passed
 * back by hand through CookieHeader.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Xunit;

namespace Bridge.Tests
{
	public class PageTests : IClassFixture<PageTests.Site>
	{
		public class Site : Server
		{
			public Site() : base(@"<site>
  <filetype extension=""htm"" mime=""text/html"" />
  <filetype extension=""aspx"" mime=""text/html"" />
  <channel code=""WEB"" friendlyName=""en"" root=""1"">
    <item number=""1"" friendlyName=""start"">Start</item>
    <item number=""2"" friendlyName=""about"">About</item>
    <item number=""3"" friendlyName=""hello"" fileType=""aspx""><![CDATA[<%@ Page Language=""C#"" %><p>Compiled: <%= 6 * 7 %></p>]]></item>
    <item number=""4"" friendlyName=""old"" transferPage=""/cmsvp/WEB/3.aspx"">Old</item>
    <item number=""5"" friendlyName=""example"" transferPage=""/Example.aspx"">Example</item>
    <item number=""6"" friendlyName=""bare"" transferPage=""/Bare.aspx"">Bare</item>
  </channel>
</site>")
			{
				// This master inherits the library's Master class but has no form, which is the
				// case where the item is kept in a cookie.
				File.WriteAllText(Path.Combine(Root, "Bare.master"), @"<%@ Master Language=""C#"" Inherits=""Zalratec.AspNet.Bridge.Master"" %><asp:ContentPlaceHolder ID=""Main"" runat=""server"" />");
				File.WriteAllText(Path.Combine(Root, "Bare.aspx"), @"<%@ Page Language=""C#"" MasterPageFile=""~/Bare.master"" %><asp:Content ContentPlaceHolderID=""Main"" runat=""server"">Bare page</asp:Content>");
				// Registers the library's Region control and nests a Literal inside it, so server
				// controls within a region must render.
				File.WriteAllText(Path.Combine(Root, "Control.aspx"), @"<%@ Page Language=""C#"" %><%@ Register TagPrefix=""cms"" Namespace=""Zalratec.AspNet.Bridge"" Assembly=""Zalratec.AspNet.Bridge"" %><cms:Region runat=""server""><p>A <asp:Literal runat=""server"" Text=""control"" /></p></cms:Region>");
			}
		}

		readonly Server server;

		public PageTests(Site server)
		{
			this.server = server;
		}

		/// <summary>
		/// Builds a Cookie request header from Set-Cookie headers by keeping each cookie's
		/// name=value before the first ';' and joining them with "; ". For example, "_cmsItem=6;
		/// path=/" becomes "_cmsItem=6".
		/// </summary>
		static string CookieHeader(HttpResponseMessage response)
		{
			return string.Join("; ", Server.Cookies(response).Select(c => c.Split(';')[0]));
		}

		[Fact]
		public void AspxItemIsACompiledPageAtItsFriendlyUrlAndItsOldStylePath()
		{
			// Item 3's CDATA is an aspx page, so <%= 6 * 7 %> evaluates to 42. Item 4 transfers to
			// /cmsvp/WEB/3.aspx, the path form of channel WEB item 3, and gets the same output.
			Assert.Equal("<p>Compiled: 42</p>", Server.Body(server.Get("/en/hello")));
			Assert.Equal("<p>Compiled: 42</p>", Server.Body(server.Get("/en/old")));
		}

		[Fact]
		public void TransferItemIsRenderedByItsPageWithTheItemAndItsUrlAsFormAction()
		{
			// Item 5 transfers to /Example.aspx. The page sees item 5, posts its form back to the
			// friendly URL and carries the item number in the hidden _cmsItem field.
			string body = Server.Body(server.Get("/en/example"));

			Assert.Contains("<p>Item: 5</p>", body);
			Assert.Contains("action=\"/en/example\"", body);
			Assert.Contains("name=\"_cmsItem\" id=\"_cmsItem\" value=\"5\"", body);
		}

		[Fact]
		public void MasterTakesTheItemFromAPostedFieldElseFromTheCookie()
		{
			// A post to /Example.aspx with _cmsItem=2 selects item 2, while a GET with only the
			// cookie takes item 1 from it. No friendly URL was requested, so the form action stays
			// the page's own path.
			var posted = server.Send(HttpMethod.Post, "/Example.aspx", new StringContent("_cmsItem=2", Encoding.ASCII, "application/x-www-form-urlencoded"));

			Assert.Contains("<p>Item: 2</p>", Server.Body(posted));
			Assert.Contains("<p>Item: 1</p>", Server.Body(server.Get("/Example.aspx", "Cookie: _cmsitem=1")));
			Assert.Contains("action=\"/Example.aspx\"", Server.Body(posted));
		}

		[Fact]
		public void MasterWithoutAFormKeepsTheItemInACookie()
		{
			// With no form to carry the hidden field, the master sets _cmsItem=6 as a cookie.
			var response = server.Get("/en/bare");

			Assert.Contains("Bare page", Server.Body(response));
			Assert.Contains("_cmsItem=6", CookieHeader(response));
		}

		[Fact]
		public void RegionsRenderInlineAndBase64MarkupAndFailForAMissingItem()
		{
			// region=2 makes Example.aspx render its regions for item 2. region=99 names no item,
			// so the page fails with 500 and the region's error message.
			string body = Server.Body(server.Get("/Example.aspx?region=2"));
			var missing = server.Get("/Example.aspx?region=99");

			Assert.Contains("<p>Inline <b>markup</b></p>", body);
			Assert.Contains("<p>Base64</p>", body);
			Assert.Contains("<p>Picked item</p>", body);
			Assert.Equal("<p>A control</p>", Server.Body(server.Get("/Control.aspx")));
			Assert.Equal(HttpStatusCode.InternalServerError, missing.StatusCode);
			Assert.Contains("Region cannot be rendered: item not found", Server.Body(missing));
		}

		[Fact]
		public void RegionClientStateIsKeptInTheSessionAndInCookies()
		{
			// The second request sends back the first response's cookies, which carry the session.
			// The page's stored value and its seen cookie both come back on that visit.
			var first = server.Get("/Example.aspx");
			var next = server.Get("/Example.aspx", "Cookie: " + CookieHeader(first));

			Assert.Contains("<p>Last visit: </p>", Server.Body(first));
			Assert.Contains("seen=yes", CookieHeader(first));
			Assert.Contains("<p>Last visit: earlier</p>", Server.Body(next));
			Assert.Contains("<p>Last cookie: yes</p>", Server.Body(next));
		}

		[Fact]
		public void ItemControlSetsTheItemOfTheRegionsFromTheQuery()
		{
			// id in the query sets the item for the page's regions: item 2 renders, and item 99
			// hits the missing-item error.
			Assert.Equal(HttpStatusCode.OK, server.Get("/Example.aspx?id=2").StatusCode);
			Assert.Contains("Region cannot be rendered: item not found", Server.Body(server.Get("/Example.aspx?id=99")));
		}

		[Fact]
		public void CmsPageGivesTheQuerysItemAndRendersSxml()
		{
			// cmsitem in the query is given to the page as its item and shown by friendly name;
			// without it the page reports none.
			string body = Server.Body(server.Get("/Example.aspx?cmsitem=2"));

			Assert.Contains("<p>Page item: about</p>", body);
			Assert.Contains("<p>Rendered SXML</p>", body);
			Assert.Contains("<p>Page item: none</p>", Server.Body(server.Get("/Example.aspx")));
		}
	}
}
