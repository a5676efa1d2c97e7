using System;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Westwind.WebConnection
{
    /// <summary>
    /// Collects one request's server variables and body and packs them into the single buffer
    /// handed to the COM server, then holds the response it returns.
    /// </summary>
    public class ContextHelper
    {
        /// <summary>
        /// Marks where the url-encoded server variables end and the raw request body begins in the
        /// buffer built by GetInputData.
        /// </summary>
        private const string STR_CONTENT_SEPARATOR = "\r\n#@$ FORM VARIABLES $@#\r\n";


        /// <summary>
        /// Server variable collection with all Windows Server/IIS Http_ style variables
        /// </summary>
        public StringBuilder ServerVariables
        {
            get { return this._ServerVariables; }
            set { this._ServerVariables = value; }
        }

        private StringBuilder _ServerVariables = new StringBuilder();


        public byte[] PostData
        {
            get { return this._PostData; }
            set { this._PostData = value; }
        }
        private byte[] _PostData = null;


        /// <summary>
        /// Memory stream that writes into the Response.OutputStream
        /// </summary>
        public MemoryStream ResponseOutput
        {
            get { return this._ResponseOutput; }
            set { this._ResponseOutput = value; }
        }
        private MemoryStream _ResponseOutput = null;


        public StringBuilder ResponseStringOutput
        {
            get { return this._ResponseStringOutput; }
            set { this._ResponseStringOutput = value; }
        }
        private StringBuilder _ResponseStringOutput = new StringBuilder();


        /// <summary>
        /// The current error message for display
        /// </summary>
        public string ErrorMessage
        {
            get { return this._ErrorMessage; }
            set { this._ErrorMessage = value; }
        }
        private string _ErrorMessage = "";


        /// <summary>
        /// Determines whether an error occurred in the current request.
        /// </summary>
        public bool Error
        {
            get { return this._Error; }
            set { this._Error = value; }
        }
        private bool _Error = false;


        public RequestContext RequestContext;

        public HttpContext Context;

        public HttpRequest Request;

        protected WebConnectionHandler Handler;

        public ContextHelper(WebConnectionHandler handler)
        {
            Handler = handler;
            RequestContext = handler.RequestContext;
            Context = handler.Context;
            Request = Context.Request;
        }

        /// <summary>
        /// Retrieves the server variables
        /// </summary>
        /// <returns></returns>
        public bool GetServerVariables()
        {
            // Resolved once and reused for both PHYSICAL_PATH (when no override is set) and
            // PATH_TRANSLATED.
            string pathTranslated = RequestContext.GetPhysicalPath(null);

            // if you have a base path specified then compute it if we're not on IIS
            if (!string.IsNullOrEmpty(App.Configuration.WebServerBasePathOverride))
            {
                // Path.Combine returns the second part alone when it is rooted, so the request
                // path's leading "/" is trimmed; the Replace only collapses doubled slashes.
                var parsedPath = Path.Combine(App.Configuration.WebServerBasePathOverride, Request.Path.Value.TrimStart('/')).Replace("//", "/");
                WriteServerVariable("PHYSICAL_PATH", parsedPath);
            }
            else
                WriteServerVariable("PHYSICAL_PATH", pathTranslated);  // same as SCRIPT_TRANSLATED in ISAPI


            // QueryString.ToString() includes the leading "?", which the variable must not carry;
            // an empty query gives an empty value.
            WriteServerVariable("QUERY_STRING", Request.QueryString.ToString()?.TrimStart('?'));

            WriteServerVariable("SCRIPT_NAME", Request.Path.Value);   // virtual path
            WriteServerVariable("URL", Request.Path.Value);


            // Translated properties for ISAPI Servlet Request
            WriteServerVariable("REQUEST_METHOD", Request.Method);

            WriteServerVariable("REQUESTID", Handler.RequestId);


            // *** Write our own variables so we know things are working
            WriteServerVariable("DLLVERSION", App.WebConnectionVersion);
            // Built the same way as GetWebBaseUrl: scheme, host and path base, with no trailing
            // slash added.
            WriteServerVariable("APPL_WEB_PATH", (Request.IsHttps ? "https://" : "http://") + Request.Host.Value + Request.PathBase);



            if (!string.IsNullOrEmpty(App.Configuration.WebServerBasePathOverride))
            {
                WriteServerVariable("WCCONFIG", Path.Combine(App.Configuration.WebServerBasePathOverride, "WebConnectionWebServerSettings.xml"));
                WriteServerVariable("APPL_PHYSICAL_PATH",App.Configuration.WebServerBasePathOverride);
            }
            else
            {
                // Assumes GetPhysicalApplicationPath ends in a path separator, since the file name
                // is appended by plain concatenation.
                WriteServerVariable("WCCONFIG", RequestContext.GetPhysicalApplicationPath() + "WebConnectionWebServerSettings.xml");
                WriteServerVariable("APPL_PHYSICAL_PATH", RequestContext.GetPhysicalApplicationPath());
            }

            WriteServerVariable("ADMIN_PAGE", WebUtils.ResolveUrl(RequestContext,App.Configuration.AdminPage));
            // Only the leading slash of the path base is trimmed, so "/app" becomes
            // "/LM/W3SVC/1/ROOT/app".
            WriteServerVariable("APPL_MD_PATH", "/LM/W3SVC/1/ROOT/" + Request.PathBase.ToString().TrimStart('/'));


            // *** Raw Http Request Server Variables
            // *****  Use New Extensions to capture values that are available
            //        via Context.Request in ASP.NET
            WriteServerVariable("CONTENT_LENGTH", Request.ContentLength.ToString());
            WriteServerVariable("CONTENT_TYPE", Request.ContentType);
            WriteServerVariable("PATH_INFO", Request.Path.Value);
            WriteServerVariable("PATH_TRANSLATED", pathTranslated);    //not sure about the exactness of this one - request.path
            WriteServerVariable("AUTH_TYPE", Context.User.Identity?.AuthenticationType);
            WriteServerVariable("AUTH_USER", Context.User.Identity?.Name);
            WriteServerVariable("LOGON_USER", Context.User.Identity?.Name);
            WriteServerVariable("REMOTE_USER", Context.User.Identity?.Name);
            // RemoteIpAddress can be null (for example on some in-process transports); the
            // variable is then left out.
            WriteServerVariable("REMOTE_ADDR", Context.Connection.RemoteIpAddress?.ToString());
            WriteServerVariable("REMOTE_PORT", Context.Connection.RemotePort.ToString());
            WriteServerVariable("LOCAL_ADDR", Context.Connection.LocalIpAddress?.ToString());
            WriteServerVariable("HTTPS", Context.Request.IsHttps ? "on" : "off");  // On/Off
            WriteServerVariable("SERVER_NAME", Request.Host.Value);
            // Host.Port is null when the Host header carries no port, giving an empty SERVER_PORT.
            WriteServerVariable("SERVER_PORT", Context.Request.Host.Port.ToString());
            WriteServerVariable("SERVER_PROTOCOL", Context.Request.Protocol);
            WriteServerVariable("SERVER_SCHEME", Context.Request.Scheme);


            // *** Now capture all the headers and write them into the parameters
            foreach (var header in Request.Headers)
            {
                // Maps header names to CGI style, e.g. "Accept-Language" becomes
                // "HTTP_ACCEPT_LANGUAGE".
                var key = "HTTP_" + header.Key.ToUpper().Replace("-", "_");

                // Casting StringValues to string joins multiple values with commas.
                string value = (string)header.Value;
                
                // Cookie values are joined with "; " instead, the separator cookies use, so "a=1"
                // and "b=2" give "a=1; b=2; " with a trailing separator.
                if (key == "HTTP_COOKIE")
                {
                    value = string.Empty;
                    foreach (var val in header.Value)
                    {
                        value += val + "; ";
                    }
                }


                WriteServerVariable(key, value);
            }

            return true;
        }

        /// <summary>
        /// Retrieves binary form and file upload data.
        /// 
        /// Note this method doesn't actually process the data - it simply
        /// reads it into the WriteStream/InputData property. 
        /// 
        /// Call ParseInputData to actually do something with this data.
        /// </summary>
        /// <returns></returns>
        public async Task<bool> GetPostData()
        {
            // A null ContentLength compares false here, so a chunked body with no length is still
            // read below; only an explicit 0 skips reading.
            if (Request.ContentLength < 1)
                return true;

            var ms = new MemoryStream();
            try
            {
                // The whole body is buffered in memory, because the COM call takes it as a single
                // byte array.
                await Request.Body.CopyToAsync(ms);
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                return false;
            }

            PostData = ms.ToArray();

            return true;
        }

        /// <summary>
        /// Method that can be overridden to provide the input data that pertains
        /// to the server request.
        /// 
        /// Called by the connection to retrieve the dataa to send to the server process
        /// </summary>
        /// <returns></returns>
        public byte[] GetInputData()
        {
            using (var ms = new MemoryStream())
            {
                // *** write out QueryString variables plus the Environment strings
                byte[] sbuffer = Encoding.Default.GetBytes(ServerVariables?.ToString() + STR_CONTENT_SEPARATOR);
                ms.Write(sbuffer, 0, sbuffer.Length);

                // add HttpContent data 
                if (PostData != null)
                {
                    // The body is appended raw with no length prefix, so the receiver treats
                    // everything after the separator as the body.
                    ms.Write(PostData, 0, PostData.Length);
                }

                return ms.ToArray();
            }
        }


        public string GetInputStringData()
        {
            if (PostData != null)
                return ServerVariables?.ToString() + STR_CONTENT_SEPARATOR + Encoding.Default.GetString(PostData);

            return ServerVariables?.ToString() + STR_CONTENT_SEPARATOR;
        }

        /// <summary>
        /// Called just as the request hits this host. In here we capture the incoming post data
        /// and convert it over to the binary input for the COM connection.
        /// 
        /// This virtual is primarily designed to allow preparation of data that is sent
        /// to the server process based on the GetInputData() method's output.
        /// </summary>
        public async Task<bool> PreProcess()
        {
            // Server variables must be gathered before the body; a false from either step stops
            // the request.
            if (!GetServerVariables())
                return false;

            var success = await GetPostData();
            if (!success)
                return false;

            return true;
        }

        /// <summary>
        /// Writes a value into the Server_Variable buffer
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public void WriteServerVariable(string key, string value)
        {
            // Null values are skipped entirely, whereas an empty string still writes "KEY=&".
            if (value == null)
                return;

            // Each pair is url-encoded and ends in "&", so the buffer always ends with a trailing
            // "&" before the separator.
            ServerVariables.Append(key + "=" + System.Net.WebUtility.UrlEncode(value) + "&");
        }

        public string GetWebBaseUrl()
        {
            if (!Request.IsHttps)
                return "http://" + Request.Host.Value + Request.PathBase;

            return "https://" + Request.Host.Value + Request.PathBase;
        }
    }
}
