/*
 * Hands a web request to a pool of COM server instances held in a static ComServerManager shared
 * by every ComProcessor. ProcessRequest first loads the pool if it is missing or empty, then takes
 * a free instance, runs it and copies its response stream onto the handler's ContextHelper. Every
 * failure path sends an error response and returns false. The instance goes back to the pool in
 * the finally block whatever the outcome.
 */
using Microsoft.AspNetCore.Http;
using System;
using System.Threading.Tasks;

namespace Westwind.WebConnection
{
    public class ComProcessor : BaseProcessor
    {
        public ComProcessor(WebConnectionHandler handler) : base(handler)
        {
        }

        /// <summary>
        /// Set only when LoadServers fails; the error page in ProcessRequest uses
        /// ServerManager.ErrorMessage instead.
        /// </summary>
        public string ErrorMessage { get; set;  } = string.Empty;


        public static ComServerManager ServerManager { get; set; }

        /// <summary>
        /// Serializes pool creation so that concurrent first requests don't each build a manager.
        /// </summary>
        private static readonly object ServerLoadLock = new object();

        public override async Task<bool> ProcessRequest()
        {
            // This check runs without the lock, so several requests may get here together.
            // LoadServers repeats it under the lock: the first caller builds the pool, and later
            // callers see a non-empty pool and return true.
            if (ServerManager == null || ServerManager.Servers.Count < 1)
            {
                if (App.Configuration.LogDetail)
                    Handler.LogMessage("Begin Loading COM Servers");

                if (!LoadServers())
                {                    
                    await Handler.ErrorResponse("Unable to load servers.",
                        "The application COM servers could not be loaded:<p>" +
                        ServerManager.ErrorMessage,"NoLoad",500);

                    // Return false - no further processing in LiveConnections or Servlet
                    Handler.ResponseEnded = true;
                    return false;
                }

                if (App.Configuration.LogDetail)
                    Handler.LogMessage("Loading COM Servers completed");
            }

            // Declared outside the try so the finally block can release whatever instance was
            // obtained.
            ComServerInstance server = null;

            try
            {
                if (App.Configuration.LogDetail)
                    Handler.LogMessage("Retrieving Server Instance");

                // *** Grab the first non-busy and active server
                server = ServerManager.GetServer(Handler);
                if (server == null)
                {
                    Handler.LogMessage("Unable to retrieve COM Instance: " + ServerManager.ErrorMessage);

                    await Handler.ErrorResponse(
                        "Unable to retrieve a server instance",
                        "We were unable to retrieve a server instance from " +
                        "the server pool.<p>" + ServerManager.ErrorMessage, "NoLoad", 500);

                    return false;
                }

                if (App.Configuration.LogDetail)
                    Handler.LogMessage("Server COM Instance retrieved: #" + server.ServerId);

                // False means either a timeout or a server call that set ContextHelper.Error; in
                // both cases an error response has already been sent.
                if (!server.Execute())
                {
                    // *** Had a server error response already sent
                    //     just return with out further processing
                    // Note we currently only have error implementation for Cancelled so we don't need any error output here
                    return false;
                }

                if (App.Configuration.LogDetail)
                    Handler.LogMessage("Server COM Execution completed");

                // The stream is handed to the context before EndRequest in the finally block
                // clears the instance's own reference.
                Handler.ContextHelper.ResponseOutput = server.ResponseOutput;
                // The COM result was written byte by byte, leaving the position at the end, so it
                // is rewound for reading.
                server.ResponseOutput.Position = 0L;

                server.ResponseOutput.Position = 0L;  // not really used anymore
                Handler.ContextHelper.ErrorMessage = server.ErrorMessage;
            }
            catch (Exception ex)
            {
                await Handler.ErrorResponse(
                    "Server Execution Error",
                    "The current request failed with an unhandled failure in the server application."+
                    "<p>" + ex.Message, "OleError", 500);


          
                Handler.LogMessage("Server Execution Error\r\n" +
                    ex.GetBaseException().Message + "\r\n" +
                                   "---\r\n" + ex.StackTrace);
                return false;
            }
            finally
            {
                // EndRequest clears Busy and the handler, which makes the instance available to
                // GetServer again.
                if (server != null)
                    server.EndRequest();
            }

            return true;

        }


        /// <summary>
        /// When initializeOnly is true, an empty manager is created and Servers stays at zero, so
        /// the next ProcessRequest rebuilds it.
        /// </summary>
        public bool LoadServers(bool initializeOnly = false)
        {
            lock (ServerLoadLock)
            {
                if (ServerManager == null || ServerManager.Servers.Count < 1)
                {
                    // Replaces the static manager for all callers, including any earlier empty
                    // one.
                    ServerManager = new ComServerManager();
                    ServerManager.ServerProgId = App.Configuration.ComServerProgId;
                    ServerManager.ServerCount = App.Configuration.ServerCount;

                    if (!initializeOnly && !ServerManager.LoadServers())
                    {
                        ErrorMessage = "Unable to load servers: " + ServerManager.ErrorMessage;
                        ServerManager.ServerCount = 0;  // prevent download retries
                        return false;
                    }
                }
            }
            return true;
        }
    }
}
