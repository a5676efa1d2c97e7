using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Westwind.WebConnection
{
    /// <summary>
    /// Handles one request for a handled extension: packs it, hands it to the back end through the
    /// processor that MessagingMechanism names, and sends the back end's raw HTTP response.
    /// </summary>
    public class WebConnectionHandler
    {
        public HttpContext Context { get; }

        public RequestContext RequestContext { get; }

        public ContextHelper ContextHelper { get; }

        /// <summary>
        /// Unique per request; used in message file names.
        /// </summary>
        public string RequestId { get; } = Guid.NewGuid().ToString("N");

        /// <summary>
        /// Set once an error response has ended the request; nothing more is sent then.
        /// </summary>
        public bool ResponseEnded { get; set; }

        public WebConnectionHandler(HttpContext context, IWebHostEnvironment webHostEnvironment, ILogger logger)
        {
            // ContextHelper reads RequestContext and Context, so both are set first.
            Context = context;
            RequestContext = new RequestContext(context, webHostEnvironment, logger);
            ContextHelper = new ContextHelper(this);
        }

        public async Task ProcessRequest()
        {
            if (!await ContextHelper.PreProcess())
            {
                await ErrorResponse("Unable to read the request", ContextHelper.ErrorMessage, "Exception", 500);
                return;
            }

            BaseProcessor processor = App.Configuration.MessagingMechanism switch
            {
                MessagingMechanisms.Com => new ComProcessor(this),
                MessagingMechanisms.SingleInstanceCom => new SingleInstanceComProcessor(this),
                _ => new FileProcessor(this)
            };

            try
            {
                if (!await processor.ProcessRequest() || ResponseEnded)
                    return;
            }
            catch (Exception ex)
            {
                LogMessage("Request processing failed: " + ex.GetBaseException().Message);
                await ErrorResponse("Server Execution Error", "The request failed: " + ex.GetBaseException().Message,
                    "Exception", 500);
                return;
            }

            await SendResponse(ContextHelper.ResponseOutput);
        }

        /// <summary>
        /// Sends the back end's raw HTTP response: the status line's code, the headers, then the
        /// body bytes after the blank line.
        /// </summary>
        private async Task SendResponse(MemoryStream output)
        {
            byte[] buffer = output.ToArray();
            int headerEnd = buffer.AsSpan().IndexOf("\r\n\r\n"u8);
            if (headerEnd < 0)
                headerEnd = buffer.Length;

            string[] lines = Encoding.UTF8.GetString(buffer, 0, headerEnd).Split("\r\n");
            Context.Response.StatusCode = int.Parse(lines[0].Split(' ')[1]);

            for (int x = 1; x < lines.Length; x++)
            {
                int at = lines[x].IndexOf(':');
                if (at > 0)
                    Context.Response.Headers.Append(lines[x].Substring(0, at).Trim(), lines[x].Substring(at + 1).Trim());
            }

            int bodyStart = Math.Min(headerEnd + 4, buffer.Length);
            await Context.Response.Body.WriteAsync(buffer, bodyStart, buffer.Length - bodyStart);
        }

        /// <summary>
        /// Sends an HTML error page with the given status code.
        /// </summary>
        /// <param name="title">Page title and heading</param>
        /// <param name="message">Message, which may carry HTML</param>
        /// <param name="errorType">Kind of error, such as Timeout or Exception</param>
        /// <param name="statusCode">HTTP status code</param>
        /// <param name="endResponse">Marks the response ended, so the handler sends nothing more</param>
        public async Task ErrorResponse(string title, string message, string errorType, int statusCode = 500, bool endResponse = true)
        {
            Context.Response.StatusCode = statusCode;
            Context.Response.ContentType = "text/html; charset=utf-8";

            await Context.Response.WriteAsync(
                "<html>\r\n<head><title>" + title + "</title></head>\r\n<body>\r\n" +
                "<h1>" + title + "</h1>\r\n" +
                "<!-- " + errorType + " -->\r\n" +
                "<div>" + message + "</div>\r\n" +
                "<hr />\r\n<small>" + App.Configuration.MessageDisplayFooter + "</small>\r\n" +
                "</body>\r\n</html>");

            if (endResponse)
                ResponseEnded = true;
        }

        public void LogMessage(string message)
        {
            App.LogMessage(message);
        }
    }
}
