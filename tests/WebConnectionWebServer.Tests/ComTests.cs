/*
 * Tests the COM server pool and the COM messaging modes. CreatePool fills a ComServerManager with
 * three ComServerInstances that are never started, so the tests can check how GetServer picks a
 * server, marks it busy, waits and times out, and how EndRequest frees it, all without COM. The
 * last two tests start a TestSite with Com or SingleInstanceCom settings and check the 500
 * responses that follow when no COM server loads.
 */
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Westwind.WebConnection;
using Xunit;

namespace WebConnectionWebServer.Tests
{
    public class ComTests
    {
        /// <summary>
        /// A pool of three servers placed in Servers without running them.
        /// </summary>
        private static (ComServerManager Manager, WebConnectionHandler Handler) CreatePool(ComServerLoadingModes mode, int timeout = 10)
        {
            // App.Configuration is static, so each pool replaces it to get the loading mode and
            // Timeout its test needs.
            App.Configuration = new WebConnectionWebServerSettings { ServerCount = 3, ComServerLoadingMode = mode, Timeout = timeout };
            var manager = new ComServerManager();
            for (int x = 0; x < 3; x++)
                manager.Servers.Add(x, new ComServerInstance("Test.Server") { ServerId = x + 1 });

            // Every GetServer call in these tests hands out a server against this handler.
            return (manager, new WebConnectionHandler(new DefaultHttpContext(), null, null));
        }

        [Fact]
        public void RoundRobinStartsAfterLastServerHandedOutAndWraps()
        {
            var (manager, handler) = CreatePool(ComServerLoadingModes.RoundRobin);

            // The first pick isn't checked; each later pick must follow the one before it.
            var last = manager.GetServer(handler);
            // Freeing each server means busy state can't decide the next pick, only the rotation
            // can.
            last.EndRequest();
            for (int call = 0; call < 3; call++)
            {
                var server = manager.GetServer(handler);
                // Worked example: after ServerId 3, 3 % 3 + 1 gives 1, so the rotation wraps to
                // the start.
                Assert.Equal(last.ServerId % 3 + 1, server.ServerId);
                server.EndRequest();
                last = server;
            }
        }

        [Fact]
        public void LoadBasedTakesFirstFreeActiveServerAndEndRequestFreesIt()
        {
            var (manager, handler) = CreatePool(ComServerLoadingModes.LoadBased);

            var first = manager.GetServer(handler);
            // LoadBased starts its search at the first server.
            Assert.Same(manager.Servers[0], first);
            Assert.True(first.Busy);
            Assert.Same(handler, first.Handler);

            // With server 0 busy and server 1 inactive, the first free active server is server 2.
            manager.Servers[1].Active = false;
            Assert.Same(manager.Servers[2], manager.GetServer(handler));

            first.EndRequest();
            // EndRequest clears both Busy and Handler.
            Assert.False(first.Busy);
            Assert.Null(first.Handler);
            // Server 0 is free again, so the search stops at it before reaching server 2.
            Assert.Same(first, manager.GetServer(handler));
        }

        [Fact]
        public void AllServersBusyGivesNullOnceTimeoutHasPassed()
        {
            var (manager, handler) = CreatePool(ComServerLoadingModes.LoadBased, timeout: 1);
            foreach (var server in manager.Servers.Values)
                server.Busy = true;

            var watch = Stopwatch.StartNew();
            Assert.Null(manager.GetServer(handler));
            // With Timeout at 1 second, GetServer waits at least 1000 ms before it returns null;
            // the 5000 ms bound leaves room for a slow machine.
            Assert.InRange(watch.ElapsedMilliseconds, 1000, 5000);
        }

        [Fact]
        public void DllServerTimeoutEndsRequestAndTakesServerOutOfPool()
        {
            var (manager, handler) = CreatePool(ComServerLoadingModes.LoadBased, timeout: 1);
            var server = manager.GetServer(handler);
            // Set after GetServer; it only changes how Execute behaves.
            server.IsDllServer = true;

            // No worker thread answers, as when a DLL server's call never returns.
            var execute = Task.Run(server.Execute);

            // The 10 second bound turns a hang into a failed test. Execute then returns false,
            // writes a 500 to the handler's response and takes the server out of the pool.
            Assert.True(execute.Wait(10000));
            Assert.False(execute.Result);
            Assert.Equal(500, handler.Context.Response.StatusCode);
            Assert.False(server.Active);
        }

        [Fact]
        public async Task ComMechanismSendsRequestsToComServerPool()
        {
            using var site = new TestSite()
                .WriteSettings(new WebConnectionWebServerSettings { MessagingMechanism = MessagingMechanisms.Com, ComServerProgId = "Pool.Server", ServerCount = 1 })
                .Start();

            var (response, _) = await site.Send("GET", "/hello.wc");

            // No COM here: the pool is built from the settings, and its load fails.
            Assert.Equal(500, response.StatusCode);
            // ServerManager is static and shared across requests; it carries the ProgId from the
            // settings, and its Servers stay empty because loading failed.
            Assert.Equal("Pool.Server", ComProcessor.ServerManager.ServerProgId);
            Assert.Empty(ComProcessor.ServerManager.Servers);
        }

        [Fact]
        public async Task SingleInstanceComWithUnknownProgIdAnswersLoadErrorPage()
        {
            using var site = new TestSite()
                .WriteSettings(new WebConnectionWebServerSettings { MessagingMechanism = MessagingMechanisms.SingleInstanceCom, ComServerProgId = "No.Such.Server" })
                .Start();

            var (response, body) = await site.Send("GET", "/hello.wc");

            Assert.Equal(500, response.StatusCode);
            // The title comes from ErrorResponse, which uses it both as the page title and as the
            // heading.
            Assert.Contains("<title>Com Server Load Error</title>", body);
            Assert.Contains("Invalid Com Server ProgId", body);
            Assert.Contains("No.Such.Server", body);
        }
    }
}
