using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Westwind.WebConnection;
using Xunit;

namespace WebConnectionWebServer.Tests
{
    public class FileMessagingTests
    {
        private static TestSite StartSite(int timeout = 10)
        {
            return new TestSite()
                .WriteSettings(new WebConnectionWebServerSettings { TempPath = "~/temp", TempFilePrefix = "wc", Timeout = timeout,
                    MessageDisplayFooter = "test footer", WebServerBasePathOverride = "/srv/site" })
                .Start();
        }

        /// <summary>
        /// Plays the back end for one message: takes it away, answers it with the given raw HTTP
        /// response and returns the message it read.
        /// </summary>
        private static async Task<string> AnswerOneMessage(string tempPath, string response)
        {
            // Polls every 20 ms for about 10 seconds (500 tries), then throws, so a missing
            // message fails the test instead of hanging it.
            for (int tries = 0; tries < 500; tries++, await Task.Delay(20))
            {
                string messageFile = Directory.Exists(tempPath) ? Directory.GetFiles(tempPath, "wc_*.tmp").FirstOrDefault() : null;
                if (messageFile == null)
                    continue;

                string message = File.ReadAllText(messageFile);
                // The web server may still be writing the file. The separator shows that the
                // variables are complete.
                if (!message.Contains("\r\n#@$ FORM VARIABLES $@#\r\n"))
                    continue;

                // Deleting the file takes the message, so the web server sees it as picked up.
                File.Delete(messageFile);
                // The variables are form encoded, so the name appears as Output+File and the path
                // must be URL decoded. The pattern needs a following & to end the value.
                string outputFile = WebUtility.UrlDecode(Regex.Match(message, @"Output\+File=([^&]*)&").Groups[1].Value);
                File.WriteAllText(outputFile, response);
                // Written in the same order as the back end: the output file first, then the .ret
                // file.
                File.WriteAllText(Path.ChangeExtension(outputFile, ".ret"), "");
                return message;
            }
            throw new TimeoutException("No message file in " + tempPath);
        }

        [Fact]
        public async Task HandledGetAndPostReachBackEndAndClientGetsItsResponse()
        {
            using var site = StartSite();
            string tempPath = Path.Combine(site.WebRoot, "temp");
            const string backEndResponse = "HTTP/1.1 404 Not Found\r\nContent-Type: text/plain\r\nX-Back-End: stand-in\r\n" +
                                           "Set-Cookie: a=1\r\nSet-Cookie: b=2\r\n\r\nno such page";

            // Started before the request, because Send returns only once the answer is in.
            var answer = AnswerOneMessage(tempPath, backEndResponse);
            var (response, body) = await site.Send("GET", "/hello.wc", "?name=ann");
            string message = await answer;

            Assert.Contains("REQUEST_METHOD=GET&", message);
            Assert.Contains("QUERY_STRING=name%3Dann&", message);
            Assert.Contains("SCRIPT_NAME=%2Fhello.wc&", message);
            // PHYSICAL_PATH comes from WebServerBasePathOverride, not from the real web root.
            Assert.Contains("PHYSICAL_PATH=%2Fsrv%2Fsite%2Fhello.wc&", message);
            Assert.Equal(404, response.StatusCode);
            Assert.Equal("stand-in", response.Headers["X-Back-End"]);
            // Both Set-Cookie lines from the back end arrive as separate values.
            Assert.Equal(new[] { "a=1", "b=2" }, response.Headers["Set-Cookie"].ToArray());
            Assert.Equal("no such page", body);

            answer = AnswerOneMessage(tempPath, "HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\n\r\nposted");
            (response, body) = await site.Send("POST", "/hello.wc", "", "a=1&b=two");
            message = await answer;

            Assert.Contains("REQUEST_METHOD=POST&", message);
            // The POST body follows the separator unchanged and ends the message.
            Assert.EndsWith("\r\n#@$ FORM VARIABLES $@#\r\na=1&b=two", message);
            Assert.Equal(200, response.StatusCode);
            Assert.Equal("posted", body);
        }

        [Fact]
        public async Task UnansweredRequestGetsTimeoutErrorPage()
        {
            using var site = StartSite(timeout: 1);

            var (response, body) = await site.Send("GET", "/hello.wc");

            Assert.Equal(500, response.StatusCode);
            Assert.StartsWith("text/html", response.ContentType);
            Assert.Contains("<title>Request Timeout</title>", body);
            Assert.Contains("took longer than the allotted timeout", body);
            Assert.Contains("test footer", body);
            // A timed-out request leaves no message file behind in the temp folder.
            Assert.Empty(Directory.GetFiles(Path.Combine(site.WebRoot, "temp"), "*.tmp"));
        }

        [Fact]
        public async Task AutoStartServersStartsServersAndRestartsThemOnTimeout()
        {
            // The stand-in started with no arguments serves web/temp, so the site uses that folder.
            string exeFile = Path.Combine(TestSite.RepoRoot, "stubs", "bin", "BackEndServer");
            // Also matched by full path, so other processes with the same name are not counted.
            List<Process> Servers() => Process.GetProcessesByName("BackEndServer")
                .Where(p => p.MainModule?.FileName == exeFile).ToList();

            using var site = new TestSite().WriteSettings(new WebConnectionWebServerSettings
            {
                AutoStartServers = true,
                ServerCount = 2,
                ExeFile = exeFile,
                TempPath = Path.Combine(TestSite.RepoRoot, "web", "temp"),
                Timeout = 2
            });
            try
            {
                site.Start();
                // AutoStartServers started ServerCount, here 2, copies at startup.
                Assert.Equal(2, Servers().Count);

                Servers().ForEach(p => p.Kill(true));
                // Waiting for exit makes sure no server is left to answer the first message.
                Servers().ForEach(p => p.WaitForExit());
                var (response, body) = await site.Send("GET", "/hello.wc", "?name=ann");

                // A 200 can come only from servers restarted after the 2 second timeout, which
                // then answered the message.
                Assert.Equal(200, response.StatusCode);
                Assert.Contains("QUERY_STRING: name=ann", body);
                Assert.Equal(2, Servers().Count);
            }
            finally
            {
                Servers().ForEach(p => p.Kill(true));
            }
        }

        [Fact]
        public async Task ServerThatExitsWithoutAnsweringIsRetriedOnceThenTimesOut()
        {
            // /bin/true exits at once without reading any message, so every attempt times out.
            using var site = new TestSite().WriteSettings(new WebConnectionWebServerSettings
            {
                AutoStartServers = true,
                ExeFile = "/bin/true",
                Timeout = 1
            }).Start();

            // With Timeout 1 and one retry, the answer comes well within 20 seconds. WaitAsync
            // fails the test instead of letting it hang.
            var (response, body) = await site.Send("GET", "/hello.wc").WaitAsync(TimeSpan.FromSeconds(20));

            Assert.Equal(500, response.StatusCode);
            Assert.Contains("<title>Request Timeout</title>", body);
        }

        [Fact]
        public void CheckServersSkipsSameNamedProcessWhoseModuleCannotBeRead()
        {
            string folder = Directory.CreateTempSubdirectory("backend-check").FullName;
            string exeFile = Path.Combine(folder, "zzserver");
            // A copy under its own name, so that only this test's processes match zzserver.
            File.Copy("/bin/true", exeFile);
            // Set as the start sets it, since ExeFileAdjusted resolves against the web root.
            Startup.WebRoot = folder;
            App.Configuration = new WebConnectionWebServerSettings { AutoStartServers = true, ExeFile = exeFile };

            // A same-named child that is never reaped stays a zombie, whose module can't be read.
            using var parent = Process.Start("/bin/sh", new[] { "-c", exeFile + " & exec sleep 30" });
            try
            {
                // Gives the shell time to start the child, which exits at once and stays unreaped.
                Thread.Sleep(1000);
                Assert.NotEmpty(Process.GetProcessesByName("zzserver"));

                // The unreadable zombie is skipped rather than making the check fail.
                Assert.Equal(2, new FileManager(null).CheckServers(2));
            }
            finally
            {
                // Killing the parent orphans the zombie so that it can be reaped.
                parent.Kill();
                Directory.Delete(folder, true);
            }
        }
    }
}
