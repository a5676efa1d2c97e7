/*
 * Reads server settings from an IIS-style web.config. The constructor loads the file, by default
 * web.config under Startup.WebRoot, and finds the webConnectionConfiguration element. The key
 * getters then look up elements inside that element by their key attribute.
 * GetAppConfigurationFromWebConfig builds a settings object from those keys. It takes handled
 * extensions and default files from the system.webServer sections, falling back to
 * App.Configuration values when those sections yield nothing. If no file exists, nothing is loaded
 * and the key getters return null, zero or false.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Westwind.WebConnection;

namespace WebConnectionWebServer.Configuration
{
    public class WebConfigReader
    {
        public XDocument Document;

        /// <summary>
        /// The first webConnectionConfiguration element at any depth under the root; key lookups
        /// search only beneath it.
        /// </summary>
        public XElement ConfigNode;

        public WebConfigReader(string filename = null)
        {
            if (string.IsNullOrEmpty(filename))
                filename = Path.Combine(Startup.WebRoot, "web.config");

            // A missing file is not an error: the reader stays unloaded and later lookups fall
            // back to empty results.
            if (!string.IsNullOrEmpty(filename) && File.Exists(filename))
            {
                // Throws only when the file exists but cannot be parsed or lacks the configuration
                // element; one message covers both cases.
                if (!Load(filename))
                    throw new FileNotFoundException("File not found or missing <webConnectionConfiguration>: " + filename);
            }
        }

        /// <summary>
        /// Loads a Web.Config file as XDocument
        /// uses the built in ASP.NET WebConfig file format
        /// while access to the Configuration settings
        /// to make it easier to build the UI without
        /// hard coding the settings.
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public bool Load(string fileName)
        {                
            // Any read or parse failure is swallowed and reported as false.
            try
            {
                Document = XDocument.Load(fileName);
                ConfigNode = Document.Root.Descendants("webConnectionConfiguration").FirstOrDefault();
                // Document remains set even when this returns false.
                if (ConfigNode == null)
                    return false;
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns a fully loaded Configuration object off a loaded web.config
        /// file. Essentially this updates all settings the configuration
        /// with the data from the web.config file.
        /// </summary>
        /// <returns></returns>
        public WebConnectionWebServerSettings GetAppConfigurationFromWebConfig()
        {
            // Absent integer and boolean keys become 0 and false. AdminPage has ".aspx" swapped
            // for ".html". UseLiveReload is read from the key LiveReloadEnabled.
            var config = new WebConnectionWebServerSettings()
            {
                Timeout = GetConfigInt("Timeout"),
                TempPath = GetConfigString("TempPath"),
                TempFilePrefix = GetConfigString("TempFilePrefix"),
                ComServerProgId = GetConfigString("ComServerProgId"),
                ServerCount = GetConfigInt("ServerCount"),
                AutoStartServers = GetConfigBoolean("AutoStartServers"),
                ExeFile = GetConfigString("ExeFile"),
                UpdateFile = GetConfigString("UpdateFile"),
                MessageDisplayFooter = GetConfigString("MessageDisplayFooter"),
                AdminAccount = GetConfigString("AdminAccount"),
                AdminPage = GetConfigString("AdminPage")?.Replace(".aspx",".html"),
                UseLiveReload = GetConfigBoolean("LiveReloadEnabled"),
                LiveReloadExtensions = GetConfigString("LiveReloadExtensions")
			};
            // Only the exact, case-sensitive value "File" selects file messaging. Any other value,
            // or a missing key, falls back to Com.
            config.MessagingMechanism = GetConfigString("MessagingMechanism") == "File"
                ? MessagingMechanisms.File
                : MessagingMechanisms.Com;

            var extensions = GetHandlers();
            // An empty string, meaning the section exists but no handler matched, also falls back
            // to the defaults, just like null.
            if (!string.IsNullOrEmpty(extensions))
                config.HandledExtensions = extensions;
            else
                config.HandledExtensions = App.Configuration.HandledExtensions;

            var files = GetDefaultDocuments();
            if (!string.IsNullOrEmpty(files))
                config.DefaultFiles = files;
            else
                config.DefaultFiles = App.Configuration.DefaultFiles;

            return config;
        }

        /// <summary>
        /// Retrieves a single setting based on a key.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public string GetConfigString(string key)
        {
            XElement el = null;
            try
            {
                // The key attribute is compared exactly and case-sensitively at any depth, and
                // only the first match counts, so later duplicates are ignored. Before a load,
                // ConfigNode is null and the catch turns that into a null result.
                el = ConfigNode.Descendants().FirstOrDefault(p =>
                {
                    if(p.NodeType == XmlNodeType.Element)
                        return  p.Attributes("key")?.FirstOrDefault()?.Value == key;
                    return false;
                });
            }
            catch
            {
            }
            if (el == null)
                return null;

            return el.Attributes("value").FirstOrDefault().Value;
        }

        public int GetConfigInt(string key)
        {
            string val = GetConfigString(key);
            // A missing or empty value yields 0; other non-numeric text makes int.Parse throw.
            if (string.IsNullOrEmpty(val))
                return 0;

            return int.Parse(val);
        }

        public bool GetConfigBoolean(string key)
        {
            string val = GetConfigString(key);
            // bool.Parse accepts "true" or "false" in any letter case and throws on anything else.
            if (string.IsNullOrEmpty(val))
                return false;

            return bool.Parse(val);
        }


        public string GetHandlers()
        {
            // Document is null when no web.config was loaded; null then means the defaults apply.
            var root = Document?.Root.XPathSelectElements("./system.webServer/handlers");
            var nodes = root?.Descendants();

            if (nodes == null)
                return null;

            var ext = "";
            foreach (var node in nodes)
            {
                if (node != null)
                {
                    var handlerElement = node as XElement;
                    string name = handlerElement.Attribute("name")?.Value;
                    // Only handlers whose name contains "_wconnect" count, excluding LiveReload
                    // ones. For example, paths "*.wc" and "*.wcs" yield ".wc,.wcs".
                    if (!string.IsNullOrEmpty(name) && name.Contains("_wconnect") && !name.Contains("LiveReload_"))
                    {
                        string filter = handlerElement.Attribute("path")?.Value;
                        if (filter != null)
                            ext += filter.Replace("*", "") + ",";
                    }
                }
            }
            // Removes the trailing separator; if nothing matched, the result is an empty string,
            // not null.
            ext = ext.TrimEnd(',');

            return ext;
        }

        public string GetDefaultDocuments()
        {
            // Null comes back only when no document is loaded; a loaded document without this
            // section gives an empty string.
            var root = Document?.Root.XPathSelectElements("./system.webServer/defaultDocument");
            var nodes = root?.Descendants();

            if (nodes == null)
                return null;

            var docs = "";
            foreach (var node in nodes)
            {
                if (node != null)
                {
                    var documentElement = node as XElement;
                    // Every descendant with a value attribute counts, such as add entries under
                    // files. For example, "default.wc" and "index.html" give
                    // "default.wc,index.html".
                    string name = documentElement.Attribute("value")?.Value;
                    if (!string.IsNullOrEmpty(name))
                    {
                        docs += (name.Replace("*", "") + ",");
                    }
                }
            }
            docs = docs.TrimEnd(',');
            return docs;
        }
    }
}
