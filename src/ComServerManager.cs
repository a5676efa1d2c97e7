using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Westwind.WebConnection
{
    /// <summary>
    /// Holds the pool of COM server instances keyed by a zero-based index; ServerId is the key plus
    /// one.
    /// </summary>
    public class ComServerManager : IDisposable, IServerManager
    {
        public int ServerCount { get; set; } = 2;

        public string ServerProgId { get; set; } = "";

        public int Timeout { get; set; } = 10000;

        public Dictionary<int, ComServerInstance> Servers { get; set; } = new Dictionary<int, ComServerInstance>();

        public string ErrorMessage { get; set; } = "";

        public static object BusyLock = new object();
        /// <summary>
        /// Static, so the round-robin position is shared by all manager instances.
        /// </summary>
        protected static int LastServerId = 0;


        #region ObjectLifetime

        public ComServerManager()
        {
            ServerProgId = App.Configuration.ComServerProgId;
            ServerCount = App.Configuration.ServerCount;
            Timeout = App.Configuration.Timeout;
        }
        #endregion

        #region ServerLoading

        private static readonly object serverLoadLock = new object();

        /// <summary>
        /// Loads a specified number of Servers
        /// </summary>
        /// <returns></returns>
        public bool LoadServers()
        {

            // *** We have to recreate the servers because they could have been shut down
            UnloadServers();

            bool loadError = false;


            // Servers start in parallel since each Run can wait up to 10 seconds; a failure only
            // sets a flag, so the other loads still finish.
            Parallel.For(0, ServerCount, (x) =>
            {
                var server = LoadServer(x);
                if (server == null)
                {
                    loadError = true;
                    return;
                }

                // add safely since we're running parallel
                lock (serverLoadLock)
                {
                    Servers.Add(x, server);
                }
            });

            // make sure the server array order is restored after parallel add
            lock (serverLoadLock)
            {
                // Rebuilt in key order so iteration matches the 0..ServerCount-1 indexes used by
                // GetServer.
                Servers =  Servers.OrderBy((kv) => kv.Key).ToDictionary((kv)=> kv.Key, (kv) => kv.Value);
            }

            if (loadError)
            {
                lock (serverLoadLock)
                    Servers.Clear();
                // Throws instead of returning false; ErrorMessage holds the message from whichever
                // server failed last.
                throw new ApplicationException(ErrorMessage);
            }

            return true;
        }

        /// <summary>
        /// Loads an individual server.
        ///
        /// Returns null if the server couldn't be started and ErrorMessage
        /// holds the error value.
        /// </summary>
        /// <param name="instance"></param>
        /// <returns>null if failed. ErrorMessage has error</returns>
        public ComServerInstance LoadServer(int instance)
        {
            ComServerInstance server = new ComServerInstance(ServerProgId);
            // ServerId is one-based, so key 0 has ServerId 1.
            server.ServerId = instance + 1;
            server.Started = DateTime.Now;

            if (!server.Run())
            {
                ErrorMessage = server.ErrorMessage;
                return null;
            }

            return server;
        }

        /// <summary>
        /// Returns the next available server (ie. not busy)
        /// </summary>
        /// <returns></returns>
        public ComServerInstance GetServer(WebConnectionHandler handler)
        {
            // *** Busy check to make sure we aren't shutting down
            if (Servers.Count < ServerCount)
            {
                var delayTime = 0;
                // Waits up to 50 x 100 ms = 5 seconds for a reload in progress to refill the pool.
                while (Servers.Count < ServerCount && delayTime < 50)
                {
                    delayTime++;
                    Thread.Sleep(100);
                }

                // if still busy
                if (Servers.Count < ServerCount)
                    return null;
            }

            int startingServerNo = 0;

            if (App.Configuration.ComServerLoadingMode == ComServerLoadingModes.RoundRobin)
            {
                // Starts after the last server that was handed out, wrapping to 0 past the end.
                startingServerNo = LastServerId + 1;
                if (startingServerNo >= ServerCount)
                    startingServerNo = 0;
            }

            int startTickCount = Environment.TickCount;
            int loopCount = 0;

            for (int x = startingServerNo; x < ServerCount; x++)
            {
                // The indexer throws KeyNotFoundException for a missing key, so the null branch
                // runs only for a key mapped to null. Read under the lock that guards the writes.
                ComServerInstance server;
                lock (serverLoadLock)
                    server = Servers[x];
                if (server == null)
                {
                    // man, this has to be rare, cause this would mean the server counter is out of sync
                    if (Servers.ContainsKey(x))
                    {
                        lock (serverLoadLock)
                            Servers.Remove(x);
                    }

                    server = LoadServer(x);
                    if (server == null)
                    {
                        // this one can't possibly ever load
                        return null;
                    }

                    lock (serverLoadLock)
                        Servers.Add(x, server);
                }

                // Checked without the lock, then checked again under BusyLock so two requests
                // can't claim the same server.
                if (server.Active && !server.Busy)
                {
                    lock (BusyLock)
                    {
                        if (server.Active && !server.Busy)
                        {
                            server.BeginRequest(handler);
                            LastServerId = x;  // update last id for round robbing

                            return server;
                        }
                    }
                }

                // if try the last server - force restart of loop
                if (Environment.TickCount - startTickCount > Timeout * 1000)
                {
                    break;
                }

                // *** Parse around to start of the list 
                if (x >= ServerCount - 1 ) 
                    x = -1;  // Will ++ to 0

                loopCount++;

                // Sleeps 100 ms after each full pass, so a pool that stays busy doesn't spin the
                // CPU.
                if (loopCount >= ServerCount)
                {
                    Thread.Sleep(100);
                    loopCount = 0;
                }


                // *** Server is busy - try the next one
            }

            handler.LogMessage("All Servers are busy (GetServer)");

            // *** All servers are busy - return null and wait
            return null;
        }

        /// <summary>
        /// Returns a thread safe copy of the internal server list
        /// </summary>
        /// <returns></returns>
        public List<ComServerInstance> GetServerListSafe()
        {
            // Copies the values into a new list, but Servers is read without a lock.
            return Servers.Select((kv) => kv.Value).ToList();
        }
        #endregion

        #region Static_Unloading
        /// <summary>
        /// Shuts down the Interop communication object
        /// </summary>
        public bool UnloadServers()
        {
            // Shutdown Server Threads and let them release their main objects (ie. server.Shutdown())
            foreach (KeyValuePair<int, ComServerInstance> kv in Servers)
            {
                try
                {
                    UnloadServer(kv.Key);
                }
                catch
                {
                }
            }

            lock (serverLoadLock)
                Servers.Clear();

            return true;
        }

        public bool UnloadServer(int instance)
        {
            // Treats keys as 0..Count-1; an index past the count is taken as already unloaded.
            if (Servers.Count < (instance + 1))
                return true;

            var cs = Servers[instance];
            if (cs == null)
                return true;

            return cs.UnloadServer();
        }
        #endregion

        public override string ToString()
        {
            return ServerProgId +
                " (" +
                ServerCount +
                " servers, " +
                Servers?.Count +
                " instances)";
        }

        #region IDisposable

        public void Dispose()
        {
            UnloadServers();
        }

        #endregion

    }
}
