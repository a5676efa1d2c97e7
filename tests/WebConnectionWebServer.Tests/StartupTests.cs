/*
 * Starts a TestSite for each case and checks the settings that Startup loads. A settings file
 * decides default documents and static file serving. A web.config with a
 * webConnectionConfiguration section is imported and saved as the XML file. A web.config without
 * that section leaves the defaults and saves nothing.
 */
using System.IO;
using System.Threading.Tasks;
using WebConnectionWebServer.Configuration;
using Westwind.WebConnection;
using Xunit;

namespace WebConnectionWebServer.Tests
{
    public class StartupTests
    {
        [Fact]
        public async Task SettingsFileDrivesDefaultDocumentsAndStaticFiles()
        {
            // Only start.htm is a default document, so "/" works only if it is rewritten to it.
            // HandledExtensions keeps its default ".wc", so .htm and .css go to static files.
            using var site = new TestSite()
                .WriteSettings(new WebConnectionWebServerSettings { DefaultFiles = "start.htm", Timeout = 7 })
                .WriteFile("start.htm", "start page")
                .WriteFile("site.css", "body {}")
                .Start();

            // TestSite passes its folder as --webroot, so Startup.WebRoot is the same full path.
            Assert.Equal(site.WebRoot, Startup.WebRoot);
            // 7 rather than the default 60 shows that the file replaced the defaults.
            Assert.Equal(7, App.Configuration.Timeout);

            // UseDefaultFiles rewrites "/" to "/start.htm", and static files then serve it with
            // 200.
            var (response, body) = await site.Send("GET", "/");
            Assert.Equal(200, response.StatusCode);
            Assert.Equal("start page", body);

            (response, body) = await site.Send("GET", "/site.css");
            // A file that isn't a handled extension passes through the middleware to static files.
            Assert.Equal(200, response.StatusCode);
            Assert.Equal("body {}", body);
        }

        [Fact]
        public void WebConfigIsImportedAndSavedWhenNoSettingsFile()
        {
            // The handlers list mixes two wconnect-module entries with a LiveReload handler and a
            // static file handler.
            using var site = new TestSite().WriteFile("web.config", """
                <configuration>
                  <system.webServer>
                    <handlers>
                      <add name=".wc_wconnect-module" path="*.wc" verb="*" />
                      <add name=".wcs_wconnect-module" path="*.wcs" verb="*" />
                      <add name="LiveReload_wconnect" path="*.lr" verb="*" />
                      <add name="StaticFile" path="*.htm" verb="*" />
                    </handlers>
                    <defaultDocument>
                      <files>
                        <add value="default.wc" />
                        <add value="index.html" />
                      </files>
                    </defaultDocument>
                  </system.webServer>
                  <webConnectionConfiguration>
                    <settings>
                      <add key="MessagingMechanism" value="Com" />
                      <add key="Timeout" value="15" />
                      <add key="AutoStartServers" value="True" />
                      <add key="ComServerProgId" value="Test.Server" />
                    </settings>
                  </webConnectionConfiguration>
                </configuration>
                """).Start();

            // Only the two wconnect-module handlers become handled extensions; *.lr and *.htm do
            // not.
            Assert.Equal(".wc,.wcs", App.Configuration.HandledExtensions);
            // The default documents keep the order in which web.config lists them.
            Assert.Equal("default.wc,index.html", App.Configuration.DefaultFiles);
            // MessagingMechanism is Com, so Configure's File-only server start is skipped even
            // with AutoStartServers set.
            Assert.Equal(MessagingMechanisms.Com, App.Configuration.MessagingMechanism);
            Assert.Equal(15, App.Configuration.Timeout);

            // Reading the saved file back shows that the import was written to disk, not just kept
            // in App.Configuration.
            var saved = (WebConnectionWebServerSettings) SerializationUtils.DeSerializeObject(
                Path.Combine(site.WebRoot, "WebConnectionWebServerSettings.xml"), typeof(WebConnectionWebServerSettings), false);
            Assert.Equal(".wc,.wcs", saved.HandledExtensions);
            Assert.Equal(MessagingMechanisms.Com, saved.MessagingMechanism);
            Assert.True(saved.AutoStartServers);
            Assert.Equal("Test.Server", saved.ComServerProgId);
        }

        [Fact]
        public void WebConfigWithoutSectionLeavesDefaults()
        {
            // Startup catches the import's FileNotFoundException before the save runs, so no XML
            // file is written.
            using var site = new TestSite().WriteFile("web.config", "<configuration><system.webServer /></configuration>").Start();

            Assert.Equal(new WebConnectionWebServerSettings().HandledExtensions, App.Configuration.HandledExtensions);
            Assert.False(File.Exists(Path.Combine(site.WebRoot, "WebConnectionWebServerSettings.xml")));

            // A reader for a web.config that doesn't exist gives the defaults too.
            var config = new WebConfigReader(Path.Combine(site.WebRoot, "missing.config")).GetAppConfigurationFromWebConfig();
            // A reader on a missing file falls back to the same values that App.Configuration
            // holds here.
            Assert.Equal(App.Configuration.HandledExtensions, config.HandledExtensions);
            Assert.Equal(App.Configuration.DefaultFiles, config.DefaultFiles);
        }
    }
}
