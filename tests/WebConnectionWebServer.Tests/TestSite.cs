/*
 * Gives each test its own web root. WriteSettings and WriteFile fill it, Start runs the program's
 * own host builder on TestServer, Send issues one request, and Dispose removes it all. Files must
 * be written before Start, because the Startup constructor reads the settings when the host
 * starts.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Hosting;
using WebConnectionWebServer;
using Westwind.WebConnection;
using Xunit;

// App.Configuration is static: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WebConnectionWebServer.Tests
{
    /// <summary>
    /// A web root in a temp folder, served by the program's own host builder on a TestServer.
    /// </summary>
    public sealed class TestSite : IDisposable
    {
        /// <summary>
        /// A new folder for each site, so the files of one test never leak into another.
        /// </summary>
        public string WebRoot { get; } = Directory.CreateTempSubdirectory("backend-test").FullName;

        /// <summary>
        /// Null until Start; Dispose checks for that, so a site that was never started is still
        /// cleaned up.
        /// </summary>
        private IHost host;

        /// <summary>
        /// Resolves to five folder levels above the folder the test assembly runs from.
        /// </summary>
        public static string RepoRoot { get; } = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", ".."));

        public TestSite WriteSettings(WebConnectionWebServerSettings settings)
        {
            // Asserting here makes a failed write fail at the point of cause.
            Assert.True(SerializationUtils.SerializeObject(settings, Path.Combine(WebRoot, "WebConnectionWebServerSettings.xml")));
            return this;
        }

        public TestSite WriteFile(string name, string text)
        {
            File.WriteAllText(Path.Combine(WebRoot, name), text);
            return this;
        }

        public TestSite Start()
        {
            // The same builder that Main uses, so Startup runs with this web root; UseTestServer
            // swaps the network listener for an in-memory server.
            host = Program.CreateHostBuilder(new[] { "--webroot", WebRoot })
                .ConfigureWebHost(webBuilder => webBuilder.UseTestServer())
                .Start();
            return this;
        }

        /// <summary>
        /// Sends a request; TestServer leaves the connection's addresses empty, so they are set here.
        /// </summary>
        public async Task<(HttpResponse Response, string Body)> Send(string method, string path, string query = "", string body = null)
        {
            var context = await host.GetTestServer().SendAsync(c =>
            {
                c.Request.Method = method;
                c.Request.Path = path;
                c.Request.QueryString = new QueryString(query);
                c.Connection.RemoteIpAddress = IPAddress.Loopback;
                c.Connection.LocalIpAddress = IPAddress.Loopback;
                if (body != null)
                {
                    c.Request.ContentType = "application/x-www-form-urlencoded";
                    // The length is counted in UTF-8 bytes, so "a=é" gives 4 rather than 3
                    // characters.
                    c.Request.ContentLength = Encoding.UTF8.GetByteCount(body);
                    c.Request.Body = new MemoryStream(Encoding.UTF8.GetBytes(body));
                }
            });
            // The body is read to the end as text so tests can compare it with strings.
            return (context.Response, await new StreamReader(context.Response.Body).ReadToEndAsync());
        }

        public void Dispose()
        {
            host?.Dispose();
            // Runs after the host is disposed, so no file in the folder is still in use.
            Directory.Delete(WebRoot, true);
        }
    }
}
