/*
 * Builds the request pipeline from settings in the web root. The constructor records the web root
 * and loads App.Configuration, which the host creates before Configure runs. Configure then adds,
 * in this order, default documents, a middleware that passes handled extensions to
 * WebConnectionHandler, and static files. Because default documents come first, a folder request
 * rewritten to a file such as default.wc still reaches the handler.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;
using WebConnectionWebServer.Configuration;
using Westwind.WebConnection;

namespace WebConnectionWebServer
{
    public class Startup
    {
        /// <summary>
        /// Full path of the web root.
        /// </summary>
        public static string WebRoot { get; set; }

        /// <summary>
        /// Loads App.Configuration from WebConnectionWebServerSettings.xml in the web root. Without
        /// it, a web.config with a webConnectionConfiguration section is imported and saved as that
        /// file; else the defaults apply.
        /// </summary>
        public Startup(IWebHostEnvironment env)
        {
            // Set before anything else: the settings' TempPathAdjusted and ExeFileAdjusted resolve
            // relative paths against this static value.
            WebRoot = env.WebRootPath;
            string settingsFile = Path.Combine(WebRoot, "WebConnectionWebServerSettings.xml");

            // Set first: WebConfigReader falls back to its HandledExtensions and DefaultFiles.
            App.Configuration = new WebConnectionWebServerSettings();
            if (File.Exists(settingsFile))
            {
                // Replaces the defaults with the file's values, so a settings file always wins
                // over any web.config.
                App.Configuration = (WebConnectionWebServerSettings) SerializationUtils.DeSerializeObject(settingsFile,
                    typeof(WebConnectionWebServerSettings), false, true);
            }
            else if (File.Exists(Path.Combine(WebRoot, "web.config")))
            {
                try
                {
                    App.Configuration = new WebConfigReader().GetAppConfigurationFromWebConfig();
                    // Saved right after import, so the next start reads the XML file and skips
                    // web.config.
                    SerializationUtils.SerializeObject(App.Configuration, settingsFile);
                }
                catch (FileNotFoundException)
                {
                    // web.config has no webConnectionConfiguration section: the defaults stay.
                }
            }
        }

        public void Configure(IApplicationBuilder app, IWebHostEnvironment env, ILogger<Startup> logger)
        {
            // Until this line App.LogMessage writes to NullLogger, so it is set before the server
            // start below can log a failure.
            App.Logger = logger;

            // Servers are started only for File messaging with AutoStartServers; a failure is
            // logged and startup goes on.
            if (App.Configuration.MessagingMechanism == MessagingMechanisms.File && App.Configuration.AutoStartServers)
            {
                var fileManager = new FileManager(null);
                if (!fileManager.StartServers(App.Configuration.ServerCount))
                    App.LogMessage(fileManager.ErrorMessage);
            }

            var defaultFiles = new DefaultFilesOptions();
            // For example "index.html, default.html,," gives ["index.html", "default.html"].
            defaultFiles.DefaultFileNames = App.Configuration.DefaultFiles.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            app.UseDefaultFiles(defaultFiles);

            // Split once here rather than per request; for example ".wc, .wcs" gives [".wc",
            // ".wcs"].
            var handledExtensions = App.Configuration.HandledExtensions.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            app.Use(async (context, next) =>
            {
                // The match ignores case, so /Hello.WC is handled. A path without an extension
                // gives "", which never matches because empty entries were removed.
                if (handledExtensions.Contains(Path.GetExtension(context.Request.Path.Value), StringComparer.OrdinalIgnoreCase))
                    await new WebConnectionHandler(context, env, logger).ProcessRequest();
                else
                    await next();
            });

            // Runs only when the middleware called next, so a handled extension is never served as
            // a file.
            app.UseStaticFiles();
        }
    }
}
