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
    /// Wraps one COM server on its own dedicated thread; requests are handed to that thread through
    /// two auto-reset events.
    /// </summary>
    public class ComServerInstance : IDisposable, IServerInstance
    {
        
        public MemoryStream ResponseOutput { get; set; }

        public string ErrorMessage { get; set; } = string.Empty;

        /// <summary>
        /// Critical - lets us know if the server is actually running.
        /// </summary>
        public bool Active { get; set; } = true;

        public WebConnectionHandler Handler { get; set; }


        #region ComInformation
        public object ComInstance { get; set; }

        /// <summary>
        /// This is the PRID of the Com Server (EXE or DLL).
        ///
        /// DLL Servers run in process they return the PRID of the current
        /// IIS application to allow tracking PerfMon counters.
        /// </summary>
        public int ProcessId { get; set; }

    

        public string ServerProgId { get; set; } = "";

        internal string ProcessNameId { get; set; }
        internal PerformanceCounter PerfCounter { get; set; }

        public bool IsDllServer { get; set; }

        #endregion 

        /// <summary>
        /// Has to be called by Run()
        /// </summary>
        protected AutoResetEvent processingHandle = new AutoResetEvent(false);


        /// <summary>
        /// Semaphore signaled after the call it complete
        /// </summary>
        protected AutoResetEvent callCompletionHandle = new AutoResetEvent(false);

        #region Server_Config_Properties

        public int ThreadId { get; set; }

        /// <summary>
        /// If true the thread is busy and has a request
        /// </summary>
        public bool Busy { get; set; }


        /// <summary>
        /// Unique id added to the server
        /// </summary>
        public int ServerId { get; set; }


        /// <summary>
        /// When this server was started.
        /// </summary>
        public DateTime Started { get; set; } = DateTime.MinValue;


        /// <summary>
        /// If set to true the server thread is cancelled
        /// </summary>
        public bool CancelThread
        {
            get => _CancelThread;
            set
            {
                // Setting either true or false marks the server inactive, which is why LoadServer
                // sets Active back to true after clearing the flag.
                lock (this)
                {
                    {
                        _CancelThread = value;
                        Active = false; // this will cause the Server manager to respawn the server
                        //      Note this may not happen right away. It may sit in a long
                        //      query or may stay running until the next call cycle
                    }
                }
            }
        }

        private bool _CancelThread;

        /// <summary>
        /// The number of hits by this server process
        /// </summary>
        public int Hits { get; set; }

        /// <summary>
        /// Time spent processing
        /// </summary>
        public int MilliSeconds { get; set; }

        /// <summary>
        /// The tick count at the beginning of a request
        /// </summary>
        public int StartTickCount { get; set; }

        /// <summary>
        /// Thread address of the current thread that the call completed on
        /// </summary>
        public Thread CurrentThread { get; set; }

        #endregion

        private Stopwatch StopWatch = new Stopwatch();

        public ComServerInstance(string progId)
        {
            ServerProgId = progId;
        }
        /// <summary>
        /// This routine lets the thread run and effectively stay open. It basically
        /// stays in an endless loop until the flag to exit is set. Otherwise it sits
        /// in an array waiting for http to connect. After http has connected it takes
        /// control, processes the request and then waits again. 
        /// </summary>
        public bool Run()
        {
            ErrorMessage = String.Empty;

            CurrentThread = new Thread(RunInternal);
            CurrentThread.Name = "WebConnection_" + Guid.NewGuid();

            // DLL servers always get an STA thread; EXE servers use STA only when configured,
            // otherwise MTA. The apartment has to be set before Start.
            if (IsDllServer)
                CurrentThread.SetApartmentState(ApartmentState.STA);
            else if (App.Configuration.UseStaComServers)
                CurrentThread.SetApartmentState(ApartmentState.STA);
            else  // COM EXE with MTA
                CurrentThread.SetApartmentState(ApartmentState.MTA);

            CurrentThread.Start();

            // *** wait until the thread has signalled that it's ok to continue.
            //     this happens after Recycle() finishes loading all the DLLs etc.
            if (!callCompletionHandle.WaitOne(10000, true))
            {
                ErrorMessage = "Server " + ServerProgId + "[" + ServerId + "] failed to start in time.";
                return false;
            }

            if (!String.IsNullOrEmpty(ErrorMessage))
                return false;

            return true;
        }


        /// <summary>
        /// Executes the processing of a docuemnt by calling into the server.
        /// This method returns when the processing is done (either successful
        /// or timed out.
        /// 
        /// Response content is written to the ResponseStream property
        /// </summary>
        /// <returns></returns>
        public bool Execute()
        {
            // clear the event to make sure we don't run through to early (happens very rarely)
            callCompletionHandle.WaitOne(0, true);

            // *** Kick-start the thread
            Resume();


            // wait for the request to complete (or time out)
            if (!callCompletionHandle.WaitOne(App.Configuration.Timeout * 1000, true))
            {
                // *** request Timed Out!
                Handler.LogMessage("Com Server request timeout. Forcing server to reload");

                // Error response first then force unload
                Handler.ErrorResponse("Request Timeout",
                    "The Com server took too long to complete this request and was terminated before completion.","Timeout",500);
                Handler.ResponseEnded = true;

                // The COM call can't be cancelled from here, so the EXE process is killed, which
                // makes the blocked call fail and the worker signal completion. A DLL server can't
                // be killed: it is only marked to unload, so it isn't waited for.
                ForcedUnloadServer();

                // wait till the thread dies
                if (!IsDllServer)
                    callCompletionHandle.WaitOne();
                if (App.Configuration.LogDetail)
                    Handler.LogMessage("Server unloaded and wait handle completed");

                return false;
            }

            // Error is set by CallComServer when the COM call failed and an error response was
            // already written.
            if (Handler.ContextHelper.Error)
                return false;
       
            return true;
        }


        public void CompleteRequest()
        {
            callCompletionHandle.Set();
        }

        /// <summary>
        /// The actual server thread loop.
        /// </summary>
        protected void RunInternal()
        {

            // Launch and load the process or DLL instance
            if (!LoadServer())
            {
                // Signals even on failure so Run stops waiting and reads ErrorMessage.
                callCompletionHandle.Set();
                return;
            }

            callCompletionHandle.Set(); // signal we're done loading this thread

            // Processes one request per wake-up until CancelThread is set.
            while (!CancelThread)
            {
                // *** Suspend 'this' thread until we actual process something
                //     In Execute the thread is then 'kick started'
                //     On shutdown as well with a shutdown flag set

                processingHandle.WaitOne();
                
                //*** if the server failed we need to allow the server to 
                //    unload so just continue this function until
                //    we actually can exit

                StartTickCount = Environment.TickCount;

                try
                {
                    // Gives the request a fresh stream; CallComServer replaces it with the result
                    // buffer.
                    ResponseOutput = new MemoryStream();

                    // UnloadServer sets CancelThread and then calls Resume, so a shutdown wake-up
                    // arrives here and not in the COM call.
                    if (CancelThread) // Shutdown
                    {
                        EndRequest();
                        ErrorMessage = "Server thread cancelled. Shutting down thread.";

                        UnloadServer();
                        break;
                    }

                    // *** Returned calls etc are all sync
                    CallComServer().GetAwaiter().GetResult();

                }
                catch (Exception e)
                {
                    ErrorMessage = e.Message;
                }
                finally
                {
                    // Always signals so Execute stops waiting, even when the call threw.
                    callCompletionHandle.Set();
                }

            }

            Active = false; // ensure it's marked inactive when the thread dies

            UnloadServer();
        }


        /// <summary>
        /// Main method that calls into the 'Processor Hit' or 'WCMaintenance' on the service class instance
        /// in either EXE or DLL mode.
        /// 
        /// </summary>
        /// <returns></returns>
        protected async Task<bool> CallComServer()
        {
            try
            {
                if (App.Configuration.LogDetail)
                {
                    StopWatch.Restart();
                    Handler.LogMessage("Com Server ProcessHit Start");
                }

                // Called late-bound by name on the COM object; the second argument is passed as
                // false.
                var result = ComInstance.GetType().InvokeMember("ProcessHitBinary",
                    BindingFlags.InvokeMethod, null, ComInstance,
                    new object[] {Handler.ContextHelper.GetInputData(), false}) as Array;
                // A null or empty result yields an empty response stream, not an error.
                if (result != null && result.Length > 0)
                {
                    ResponseOutput = new MemoryStream(result.Length);

                    // copy over the buffer content info the result stream
                    foreach (byte b in result)
                        ResponseOutput.WriteByte(b);

                    result = null;
                }
                else
                    // *** No response data - return empty result.
                    ResponseOutput = new MemoryStream();

                if (App.Configuration.LogDetail)
                {
                    StopWatch.Stop();
                    Handler.LogMessage("Com Server ProcessHit Complete. Time: " + StopWatch.ElapsedMilliseconds.ToString("n"));
                }

            }
            catch (COMException ex)
            {
                // *** Specific handling for COM servers
                if (ex.ErrorCode == unchecked((int) 0x800706BA))
                {
                    // *** Server Call Failed:
                    //     Most likely the COM server got unloaded - so
                    //     retry once after reloading the server
                    Handler.LogMessage("Com Server not available - trying to reload: " + ex.Message);

                    // Reload and retry one more time
                    ReloadServer();
                    // Recurses after reloading; if the reload fails ComInstance is null and the
                    // next GetType call falls to the general handler, so this retries only once
                    // before erroring.
                    return await CallComServer();
                }

                Handler.LogMessage("Com Server Execution Error: " + ex.Message + " (" + ex.ErrorCode.ToString("x") + ")" );
                
                await Handler.ErrorResponse(
                    "Com Server Execution Error",
                    "The Com server threw an exception during the server method call:<p/>" + ex.Message, "OleError", 500);
                
                Handler.ContextHelper.Error = true;
                ReloadServer();
                
                return false;
            }
            catch (Exception ex)
            {
                // Late-bound calls wrap the server's exception in TargetInvocationException, so
                // the inner one carries the real message.
                if (ex.InnerException != null)
                    ex = ex.InnerException;

                Handler.LogMessage("Com Server Execution Error: " + ex.Message);

                await Handler.ErrorResponse(
                    "Com Server Execution Error",
                    "The Com server threw an exception during the server method call:<p/>" + ex.Message, "OleError", 500);
                
                Handler.ResponseEnded = true;
                Handler.ContextHelper.Error = true;

                ReloadServer();
                
                return false;
            }

            return true;
        }


        /// <summary>
        /// Suspends the thread and puts it into 'Wait State'.
        /// 
        /// The thread waits for an Execute() method call to restart with a request
        /// To be usable again before the main processing loop can call into the WC3 Server 
        /// </summary>
        public void Suspend()
        {
            // *** Force thread into wait state
            processingHandle.Reset();
        }

        /// <summary>
        /// Resumes the thread which starts server request based on current state.
        /// This method doesn't wait for the thread to complete - you have to manually wait
        /// on the waitFinishedEvent 
        /// </summary>
        /// <returns></returns>
        public void Resume()
        {
            // *** 'kick start' the thread into processing the request
            processingHandle.Set();
        }

        #region Server_Loader_Methods
        /// <summary>
        /// Loads the Com Server Instance
        /// </summary>
        public bool LoadServer()
        {
            try
            {
                // Resolves the ProgID from the registry; it returns null, without throwing, when
                // the ProgID is unknown.
                Type type = Type.GetTypeFromProgID(ServerProgId);
                if (type == null)
                {
                    ErrorMessage = "Invalid Com Server ProgId: " + ServerProgId;
                    return false;
                }

                ComInstance = Activator.CreateInstance(type);

                if (ComInstance == null)
                {
                    ErrorMessage = "Unable to load COM Server: " + ServerProgId;
                    return false;
                }

                Type comType = ComInstance.GetType();

                // Check whether we can call this object
                // *** If DLL Server - this call sets up the configuration
                ProcessId = (int) comType.InvokeMember("GetProcessId",
                    BindingFlags.InvokeMethod, null, ComInstance,
                    new object[] { ServerId });

                if (ProcessId == Process.GetCurrentProcess().Id)
                    IsDllServer = true;

                // *** record the start up time
                ThreadId = Thread.CurrentThread.ManagedThreadId;
                Started = DateTime.Now;
                StartTickCount = 0;
                Hits = 0;
                // Clearing the flag goes through its setter, which marks the server inactive, so
                // Active is set back to true after it.
                CancelThread = false;
                Active = true;                
            }
            catch (UnauthorizedAccessException e)
            {
                ErrorMessage = "<p>Unable to load server. Access Denied: The account doesn't have the required rights to load COM instance.</p>" +
                               "<p>" + e.Message + "<p>";
                return false;
            }
            catch (COMException e)
            {
                ErrorMessage = e.Message;

                return false;
            }
            catch (Exception e)
            {
                ErrorMessage = e.GetBaseException().Message;

                return false;
            }

            return true;
        }


        public void InitializePerfCounter()
        {
            var pcat = new PerformanceCounterCategory("Process");
            string[] names = pcat.GetInstanceNames();

            // *** NOTE: ProcessId doesn't exist in Process intance for Win2000 visible processes on WinNT
            Process p = Process.GetProcessById(ProcessId);
            string processName = Path.GetFileNameWithoutExtension(p.ProcessName);

            foreach (string name in names)
            {
                // Matching by name prefix picks up numbered instances such as "name#1"; the exact
                // one is found by comparing ID Process.
                if (name.StartsWith(processName))
                {
                    using (PerformanceCounter pcProcessId = new PerformanceCounter("Process", "ID Process", name, true))
                    {
                        var pid = (int) pcProcessId.RawValue;
                        if (pid == ProcessId)
                        {
                            this.ProcessNameId = name;
                            break;
                        }
                    }
                }
            }

            // If no instance matched, ProcessNameId stays null.
            PerfCounter = new PerformanceCounter("Process", "% Processor Time", ProcessNameId);
            // The first NextValue of a processor time counter always returns 0, so it is primed
            // here for later reads.
            PerfCounter.NextValue();           
        }

        /// <summary>
        /// Shut down workerthread by releasing COM object reference
        /// </summary>
        public bool UnloadServer()
        {
            Active = false;
            Hits = 0;
            // Setting CancelThread before Resume makes the worker loop end instead of calling the
            // COM server.
            CancelThread = true;
            Resume(); // Kick thread so it can shut down

            ErrorMessage = "Request was cancelled.";

            if (ComInstance != null)
            {
                // FinalReleaseComObject drops all references on this RCW, which lets an EXE server
                // shut down.
                Marshal.FinalReleaseComObject(ComInstance);
                ComInstance = null;
            }

            return true;
        }

        /// <summary>
        /// Kills the process outside of server  control. Used in
        /// resetting the server after a timeout.
        /// </summary>
        public void ForcedUnloadServer()
        {
            // NOTE: Can't call any COM functions here... 
            //       Need to kill the actual process here.
            if (IsDllServer)
            { 
                if (Handler != null && App.Configuration.LogDetail)
                {
                    Handler.LogMessage("Unloaded AppDomain for DLL server failure/timeout");
                    var task = Handler.ErrorResponse("COM Server Timeout",
                        "The Com Server took too long to process and was unloaded.","Timeout",500);
                }

                // Marks the server inactive; its thread ends once the blocked call returns.
                CancelThread = true;
                return;
            }

            // Throws ArgumentException if the process has already gone, before the HasExited check
            // is reached.
            var proc = Process.GetProcessById(ProcessId);
            if (proc != null && !proc.HasExited)
            {
                try
                {
                    // Kill failures (access denied, already exiting) are ignored; the completion
                    // wait in Execute then depends on the call unblocking.
                    proc.Kill();
                }
                catch
                {
                }
            }
            
            if (Handler != null && App.Configuration.LogDetail)
                Handler.LogMessage("Unloaded EXE Com server by terminating process");
        }

        /// <summary>
        /// Level 2 of the reload process. Try reloading the instance 
        /// an existing COM object. Called 'live' but doesn't kill the COM object
        /// but re-instantiates another instance. The old instance should close
        /// out any open connections etc. held up, but should't do much else. 
        ///
        /// This reload is best effort and doesn't always work.
        /// </summary>
        public bool ReloadServer()
        {
            if (ComInstance != null)
            {
                // The released reference is replaced by LoadServer; if loading fails, ComInstance
                // still holds the released object.
                Marshal.FinalReleaseComObject(ComInstance);
            }

            return LoadServer();            
        }
        #endregion

        #region Support_Methods
        public void Dispose()
        {
            UnloadServer();
            ResponseOutput?.Dispose();
        }


        /// <summary>
        /// Fired when a server is handed off between threads.
        /// </summary>
        /// <param name="handler"></param>
        public void BeginRequest(WebConnectionHandler handler)
        {
            // Called under BusyLock by GetServer, so only one request can claim an idle server.
            Busy = true;
            Handler = handler;
            StartTickCount = Environment.TickCount;
        }

        /// <summary>
        /// Called after the server is returned to IIS in CompleteRequest() - that code
        /// is engine specific and also** releases the engine back to the pool.
        /// 
        /// This cleanup method creates cleans up non critical state. If the cleanup code
        /// blows up it won't result in a message. Errors are ignored.
        /// </summary>
        public void EndRequest()
        {
            // Drops the per-request stream and handler so the next request starts clean.
            ResponseOutput = null;
            Handler = null;

            Hits++;

            if (StartTickCount != 0)
            {
                // Accumulates processing time; TickCount wraps around, but the subtraction stays
                // correct across one wrap.
                MilliSeconds = MilliSeconds + (Environment.TickCount - StartTickCount);
            }
            StartTickCount = 0;

            Busy = false;
        }


        public byte[] EncodeString(string text)
        {
            return Encoding.Default.GetBytes(text);
        }

        public override string ToString()
        {
            return this.ProcessId + "|" + this.ServerId + "|" + (Busy ? "Busy" : "!Busy");
        }
        #endregion
    }
}
