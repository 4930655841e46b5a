/*
 * Checks plain serving of items at their friendly URLs, refusal of requests under the path
 * provider's prefix, and what every request gets when the site fails to start. ServeTests shares
 * one server across its facts, while FailedStartTests starts its own with no site.xml.
 */
using System.Net;
using Xunit;

namespace Bridge.Tests
{
	public class ServeTests : IClassFixture<ServeTests.Site>
	{
		/// <summary>
		/// Item 1's content is escaped in the XML, so the served body is the unescaped
		/// &lt;h1&gt;Start&lt;/h1&gt;. Item 2 has fileType txt, so its URL ends in .txt and its
		/// content type comes from the txt filetype.
		/// </summary>
		public const string SiteXml = @"<site>
  <filetype extension=""htm"" mime=""text/html"" />
  <filetype extension=""txt"" mime=""text/plain"" />
  <channel code=""WEB"" friendlyName=""en"" root=""1"">
    <item number=""1"" friendlyName=""start"">&lt;h1&gt;Start&lt;/h1&gt;</item>
    <item number=""2"" friendlyName=""notes"" fileType=""txt"">Some notes</item>
  </channel>
</site>";

		public class Site : Server
		{
			public Site() : base(SiteXml)
			{
			}
		}

		readonly Server server;

		public ServeTests(Site server)
		{
			this.server = server;
		}

		[Fact]
		public void ItemsAreServedAtTheirFriendlyUrlsWithTheirContentType()
		{
			var start = server.Get("/en/start");
			var notes = server.Get("/en/notes.txt");

			Assert.Equal(HttpStatusCode.OK, start.StatusCode);
			Assert.Equal("text/html", start.Content.Headers.ContentType.MediaType);
			Assert.Equal("<h1>Start</h1>", Server.Body(start));
			Assert.Equal("text/plain", notes.Content.Headers.ContentType.MediaType);
			Assert.Equal("Some notes", Server.Body(notes));
		}

		[Fact]
		public void RequestsUnderThePathProviderPrefixAreRefused()
		{
			// /cmsvp/ is the path form used for pages behind items, as in transferPage. A direct
			// request to it answers 500 with Invalid request.
			var response = server.Get("/cmsvp/");

			Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
			Assert.Contains("Invalid request", Server.Body(response));
		}
	}

	public class FailedStartTests
	{
		[Fact]
		public void WithoutSiteXmlEveryRequestAnswersTheFailedStart()
		{
			// A null site.xml means no file is written, so starting fails on the missing file.
			// Both a friendly URL and an arbitrary file path answer that start error.
			using var server = new Server(null);

			foreach (string path in new[] { "/en/start", "/any/file.txt" })
			{
				var response = server.Get(path);
				Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
				Assert.Contains("An error occurred while starting the site: Could not find file", Server.Body(response));
			}
		}
	}
}
