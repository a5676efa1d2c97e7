using System.IO;
using WebConnectionWebServer;

namespace Westwind.WebConnection
{
    /// <summary>
    /// The web server's settings, stored as WebConnectionWebServerSettings.xml in the web root.
    /// </summary>
    public class WebConnectionWebServerSettings
    {
        /// <summary>
        /// File, Com or SingleInstanceCom.
        /// </summary>
        public MessagingMechanisms MessagingMechanism { get; set; } = MessagingMechanisms.File;

        /// <summary>
        /// Comma separated extensions, such as ".wc", whose requests go to the back end.
        /// </summary>
        public string HandledExtensions { get; set; } = ".wc";

        /// <summary>
        /// Comma separated default documents, tried in order for a folder request.
        /// </summary>
        public string DefaultFiles { get; set; } = "index.html,default.html,default.htm";

        /// <summary>
        /// Seconds a request waits for the back end to answer.
        /// </summary>
        public int Timeout { get; set; } = 60;

        /// <summary>
        /// Folder of the message files; a leading ~ or a relative path starts at the web root.
        /// </summary>
        public string TempPath { get; set; } = "~/temp";

        public string TempPathAdjusted => AdjustPath(TempPath);

        /// <summary>
        /// Message files are named prefix_requestid.
        /// </summary>
        public string TempFilePrefix { get; set; } = "wc";

        public string ComServerProgId { get; set; }

        public int ServerCount { get; set; } = 2;

        /// <summary>
        /// File messaging: start ServerCount copies of ExeFile when the web server starts, and
        /// restart missing ones when a request times out.
        /// </summary>
        public bool AutoStartServers { get; set; }

        /// <summary>
        /// The back-end server's executable; a leading ~ or a relative path starts at the web root.
        /// </summary>
        public string ExeFile { get; set; }

        public string ExeFileAdjusted => AdjustPath(ExeFile);

        public string UpdateFile { get; set; }

        /// <summary>
        /// Shown at the bottom of error pages.
        /// </summary>
        public string MessageDisplayFooter { get; set; }

        public string AdminAccount { get; set; }

        public string AdminPage { get; set; }

        public bool UseLiveReload { get; set; }

        public string LiveReloadExtensions { get; set; }

        public bool LogDetail { get; set; }

        public string WebServerBasePathOverride { get; set; }

        public bool UseStaComServers { get; set; }

        public ComServerLoadingModes ComServerLoadingMode { get; set; }

        /// <summary>
        /// Virtual path of the application, ending in a slash; ~ in URLs resolves to it.
        /// </summary>
        public string VirtualDirectory { get; set; } = "/";

        private static string AdjustPath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;

            if (path.StartsWith("~"))
                path = path.Substring(1).TrimStart('/', '\\');

            return Path.GetFullPath(Path.Combine(Startup.WebRoot, path));
        }
    }
}
