/*
 * Runs the web application for one test or fixture. The constructor builds a fresh temporary web
 * root, starts serve.sh on two free loopback ports, and blocks until the front end stops answering
 * 502. Send, Get, Body and Cookies wrap one HttpClient that follows no redirects and keeps no
 * cookies, so tests see every 3xx and Set-Cookie themselves and pass cookies back as headers.
 * Dispose stops the process tree before deleting the web root, which the running site reads
 * site.xml and files from.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;

namespace Bridge.Tests
{
	/// <summary>The application served through serve.sh from a temporary web root: the files and bin of web/,
	/// and the test's own site.xml (none when null).</summary>
	public class Server : IDisposable
	{
		/// <summary>
		/// Found once per test run by walking up from the test binaries to the directory holding
		/// serve.sh.
		/// </summary>
		static readonly string repo = FindRepo();
		readonly Process process;

		public Server(string siteXml)
		{
			// A new Guid per server keeps separate fixtures from sharing a root; App_Data receives
			// site.xml.
			Root = Path.Combine(Path.GetTempPath(), "bridge-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path.Combine(Root, "App_Data"));
			// Only top-level files of web/ are copied. bin is a symbolic link, so every server
			// runs the built binaries in place.
			foreach (string file in Directory.GetFiles(Path.Combine(repo, "web")))
				File.Copy(file, Path.Combine(Root, Path.GetFileName(file)));
			Directory.CreateSymbolicLink(Path.Combine(Root, "bin"), Path.Combine(repo, "web", "bin"));
			if (siteXml != null)
				WriteSite(siteXml);

			// One port is for HTTP and one for FastCGI, both passed to serve.sh with the root.
			int port = FreePort(), fastCgiPort = FreePort();
			BaseUrl = "http://127.0.0.1:" + port;
			ProcessStartInfo start = new ProcessStartInfo("bash") { RedirectStandardOutput = true, RedirectStandardError = true };
			foreach (string arg in new[] { Path.Combine(repo, "serve.sh"), Root, port.ToString(), fastCgiPort.ToString() })
				start.ArgumentList.Add(arg);
			start.Environment["NO_BUILD"] = "1";
			process = Process.Start(start);
			// No handlers are attached, so output is read and discarded, which keeps the child
			// from blocking on a full pipe.
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();

			Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { BaseAddress = new Uri(BaseUrl) };
			// Polls / up to 120 times, 500 ms apart, about a minute. Any status but 502 ends the
			// wait, even the 500 of a failed start, which the failed-start tests rely on.
			// Connection failures surface as AggregateException from .Result and are retried.
			for (int i = 0; i < 120; i++)
			{
				try
				{
					// nginx answers 502 until fastcgi-mono-server4 listens.
					using (HttpResponseMessage response = Client.GetAsync("/").Result)
						if (response.StatusCode != HttpStatusCode.BadGateway)
							return;
				}
				catch (AggregateException)
				{
				}
				Thread.Sleep(500);
			}
			throw new TimeoutException("The server did not answer on " + BaseUrl);
		}

		public string Root { get; }
		public string BaseUrl { get; }
		public HttpClient Client { get; }

		public void WriteSite(string siteXml)
		{
			File.WriteAllText(Path.Combine(Root, "App_Data", "site.xml"), siteXml);
		}

		/// <summary>Sends a request; headers as "Name: value".</summary>
		public HttpResponseMessage Send(HttpMethod method, string path, HttpContent content = null, params string[] headers)
		{
			// Each header is split at its first colon only, so values may contain colons. A header
			// the request collection refuses is added to the content headers instead, which needs
			// non-null content.
			HttpRequestMessage request = new HttpRequestMessage(method, path) { Content = content };
			foreach (string header in headers)
			{
				string[] pair = header.Split(':', 2);
				if (!request.Headers.TryAddWithoutValidation(pair[0], pair[1].Trim()))
					request.Content.Headers.TryAddWithoutValidation(pair[0], pair[1].Trim());
			}
			return Client.SendAsync(request).Result;
		}

		public HttpResponseMessage Get(string path, params string[] headers)
		{
			return Send(HttpMethod.Get, path, null, headers);
		}

		public static string Body(HttpResponseMessage response)
		{
			return response.Content.ReadAsStringAsync().Result;
		}

		/// <summary>Gets the Set-Cookie headers of a response.</summary>
		public static string[] Cookies(HttpResponseMessage response)
		{
			// Returns an empty array when there is no Set-Cookie, so tests can call Contains and
			// Single directly.
			return response.Headers.TryGetValues("Set-Cookie", out var cookies) ? cookies.ToArray() : new string[0];
		}

		static int FreePort()
		{
			// Port 0 lets the OS pick a free port, which is released again before serve.sh binds
			// it.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint) listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		static string FindRepo()
		{
			string dir = AppContext.BaseDirectory;
			while (!File.Exists(Path.Combine(dir, "serve.sh")))
				dir = Path.GetDirectoryName(dir);
			return dir;
		}

		public void Dispose()
		{
			Client.Dispose();
			// Kill(true) ends the whole tree started under bash. Waiting for exit comes before
			// Root is deleted, so no running server still uses the directory.
			process.Kill(true);
			process.WaitForExit();
			Directory.Delete(Root, true);
		}
	}
}
