using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Westwind.WebConnection
{
    /// <summary>
    /// Application wide state: the settings in force, the version and the log.
    /// </summary>
    public static class App
    {
        /// <summary>
        /// The settings in force, loaded by Startup from the web root.
        /// </summary>
        public static WebConnectionWebServerSettings Configuration { get; set; } = new WebConnectionWebServerSettings();

        /// <summary>
        /// Version of this web server, passed to the back end as DLLVERSION.
        /// </summary>
        public static string WebConnectionVersion { get; } = typeof(App).Assembly.GetName().Version.ToString();

        /// <summary>
        /// The host's logger, set by Startup. Every LogMessage call writes here.
        /// </summary>
        public static ILogger Logger { get; set; } = NullLogger.Instance;

        public static void LogMessage(string message)
        {
            Logger.LogInformation(message);
        }
    }
}
