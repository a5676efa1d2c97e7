using System;
using System.IO;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using System.Collections.Generic;
using System.Security.Claims;
using Microsoft.Extensions.Logging;

namespace Westwind.WebConnection
{
    /// <summary>
    /// Small helper that represents the Request Context
    /// </summary>
    public class RequestContext
    {
        /// <summary>
        /// Request and Response are captured once here, from the HttpContext passed in.
        /// </summary>
        public RequestContext(HttpContext context, IWebHostEnvironment webHostEnvironment, ILogger logger)
        {
            Context = context;
            WebHostEnvironment = webHostEnvironment;
            Logger = logger;

            Request = Context.Request;
            Response = Context.Response;

           
        }

        public HttpContext Context { get; }
        public HttpRequest Request { get; }

        public HttpResponse Response { get; }

        public IWebHostEnvironment WebHostEnvironment { get; }

        public ILogger Logger { get; }
        

        /// <summary>
        /// Returns the physical mapped path for a given virtual path from the CURRENT request
        /// If no path is passed the current Request Path value is used.
        /// </summary>
        /// <param name="virtualPath"></param>
        /// <returns></returns>
        public string GetPhysicalPath(string virtualPath = null)
        {
            if (string.IsNullOrEmpty(virtualPath))
                virtualPath = Request.Path.Value;

            // The file provider resolves against the web root. PhysicalPath can be null when the
            // path can't be mapped to a physical file.
            var fileInfo = WebHostEnvironment.WebRootFileProvider.GetFileInfo(virtualPath);
            return fileInfo.PhysicalPath;
        }

        /// <summary>
        /// Returns the virtual Physical Root Application Path
        /// </summary>
        /// <returns></returns>
        public string GetPhysicalApplicationPath()
        {
         
            // This ensures a trailing separator. For example, "C:\site\wwwroot" becomes
            // "C:\site\wwwroot\".
            if (!Path.EndsInDirectorySeparator(WebHostEnvironment.WebRootPath))
            {
                return WebHostEnvironment.WebRootPath + Path.DirectorySeparatorChar.ToString();
            }

            return WebHostEnvironment.WebRootPath;
       }

        /// <summary>
        /// Returns the current Application Base path for things like _CrLf var
        /// </summary>
        /// <returns></returns>
        public string GetApplicationWebBasePath()
        {
            // This is empty when the app runs at the site root.
            return Request.PathBase.Value;
        }

        /// <summary>
        /// Reconstruct the full request full URI path with host and querystring
        /// </summary>
        /// <returns></returns>
        public Uri GetRequestUri()
        {
            // The port is 0 when the Host header has none. It is then left unset so UriBuilder
            // uses the scheme's default.
            var port = Request.Host.Port.GetValueOrDefault();
            var uriBuilder = new UriBuilder
            {
                Host = Request.Host.Host,
                Scheme = Request.Scheme,
                Path = Request.Path.Value,
                Query = Request.QueryString.ToString()
            };

            if (port != 0)
            {
                uriBuilder.Port = port;
            }

            return uriBuilder.Uri;
        }
    }
}
