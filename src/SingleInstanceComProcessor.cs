/*
 * Runs each request by creating a COM object from the configured ProgId, calling its ProcessHit
 * method late-bound with the request input as a string, and storing the returned string, converted
 * with Encoding.Default, as the response output stream. ProcessRequest awaits RunProcessRequest
 * and reports success as the inverse of the Error flag, which every failure path sets after
 * logging and sending a 500 error response. The COM type is looked up once and cached for all
 * instances, while each object is created per request and released in a finally block.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Westwind.WebConnection
{

    /// <summary>
    /// Singl Instance Com Processor meant to call a 
    /// Com object in process.
    /// 
    /// This client creates a COM server instance for each request
    /// and releases it when the request completes.
    /// </summary>
    public class SingleInstanceComProcessor : BaseProcessor
    {

        public string ErrorMessage { get; set; } = "";

        /// <summary>
        /// Signaled at the end of every RunProcessRequest call, whether it succeeded, failed or
        /// returned early.
        /// </summary>
        AutoResetEvent CompletionHandle = new AutoResetEvent(false);

        /// <summary>
        /// Static, so the ProgId lookup is shared by all processors; a failed lookup leaves it null
        /// and is tried again on the next request.
        /// </summary>
        static Type ComInstanceType;

        /// <summary>
        /// Per-instance failure flag read by ProcessRequest; once set, nothing here clears it.
        /// </summary>
        private bool Error = false;

        public SingleInstanceComProcessor(WebConnectionHandler handler) : base(handler)
        {
        }


        public override async Task<bool> ProcessRequest()
        {
            await RunProcessRequest(null);

            return !Error;
        }

        /// <summary>
        /// Errors are not thrown to the caller; each is logged, answered with an error response and
        /// recorded in Error.
        /// </summary>
        public async Task RunProcessRequest(object reserved)
        {
            object ComInstance = null;
            Stopwatch swatch = null;

            if (App.Configuration.LogDetail)
            {
                // The stopwatch exists only when LogDetail is on, matching the later check that
                // stops and reports it.
                swatch = new Stopwatch();
                swatch.Start();
            }

            try
            {
                try
                {
                    if (ComInstanceType == null)
                    {
                        ComInstanceType = Type.GetTypeFromProgID(App.Configuration.ComServerProgId);
                    }
                    
                    if (ComInstanceType == null)
                    {
                        Error = true;
                        Handler.LogMessage("Couldn't load type library of COM Server: " + App.Configuration.ComServerProgId);
                        await Handler.ErrorResponse( "Com Server Load Error", "Invalid Com Server ProgId. Unable to load Com object type library: " + App.Configuration.ComServerProgId,
                            "Exception", 500, false);
                        return;
                    }
                    
                    // A CreateInstance failure lands in the inner catch, which answers the request
                    // before the outer catch can see it.
                    ComInstance = Activator.CreateInstance(ComInstanceType);
                    if (App.Configuration.LogDetail)
                    {
                        App.LogMessage("Loaded Single Instance COM Server: " + App.Configuration.ComServerProgId);
                    }
                }
                catch (Exception ex)
                {
                    Handler.LogMessage("Unable to create Single instance Com object (" + App.Configuration.ComServerProgId + "):  " + ex.Message);
                    await Handler.ErrorResponse("Com Server Load Error","Unable to create Singe instance Com object (" + App.Configuration.ComServerProgId + ": " + ex.Message,
                        "Exception", 500, false);
                    Error = true;
                    return;
                };

                // This covers CreateInstance returning null; the inner catch has already answered.
                if (ComInstance == null)
                {
                    Handler.LogMessage("Unable to create COM instance for: " +  App.Configuration.ComServerProgId );
                    await Handler.ErrorResponse( "Com Server Load Error", "Unable to create COM instance for: " + App.Configuration.ComServerProgId,
                        "Exception", 500, false);
                    Error = true;
                    return;
                }
                
                // Exceptions from the ProcessHit call below, including GetBytes throwing on the
                // null left by the as cast when the result is not a string, go to the outer catch
                // and leave ResponseOutput unset.
                if (App.Configuration.LogDetail)
                {
                    Handler.LogMessage("Single Instance COM Server Request started");
                }

                // call the method and put result into ResponseOutputStream
                Handler.ContextHelper.ResponseOutput = new
                        MemoryStream ( Encoding.Default.GetBytes( ComInstance.GetType().InvokeMember("ProcessHit",
                                                                            BindingFlags.InvokeMethod,
                                                                            null, ComInstance,
                                                                            new object[1] { Handler.ContextHelper.GetInputStringData() }) as
                                                                            string ) );

                if (App.Configuration.LogDetail)
                {
                    swatch.Stop();
                    Handler.LogMessage("Single COM Server Request completed in " + swatch.ElapsedMilliseconds.ToString("n0") + "ms" );
                }
                
            }
            catch( Exception ex)
            {
                // Reached for invocation failures; ex.Message is placed into the HTML error body.
                Error = true;
                Handler.LogMessage("Single Instance Com Invocation failed: " +  ex.Message);
                await Handler.ErrorResponse("Server Execution Error","The current request failed with an unhandled failure in the server application." +
                                           "<p>" + ex.Message,
                                           "Exception", 500, false );
                return;
            }
            finally
            {
                // Runs on every exit, including the early returns, so a created COM object is
                // released before the handle is signaled.
                if (ComInstance != null)
                    Marshal.ReleaseComObject(ComInstance);

                CompletionHandle.Set();
            }
        }

    }
}
