using System;
using System.Diagnostics;
using System.IO;

namespace Westwind.WebConnection
{
    public class FileManager
    {
        public string ErrorMessage
        {
            get { return _ErrorMessage; }
            set { _ErrorMessage = value; }
        }
        private string _ErrorMessage = "";

        protected WebConnectionHandler Handler;


        public FileManager(WebConnectionHandler handler)
        {
            Handler = handler;
        }


        /// <summary>
        /// Starts the Server EXXE processes
        /// </summary>
        /// <param name="serverCount"></param>
        /// <returns></returns>
        public bool StartServers(int serverCount)
        {
            // Any existing copies of the EXE are killed first so the count started is exact.
            KillServers();

            if (serverCount == 0)
                return true;

            Process proc = null;
            try
            {
                for (int x = 0; x < serverCount; x++)
                {
                    // Only the last started process is kept, so the null check below covers that
                    // one only; the others are disposed.
                    proc?.Dispose();
                    proc = StartServer(App.Configuration.ExeFileAdjusted);
                }
            }
            catch (Exception e)
            {
                ErrorMessage = "Unable load EXE file " + App.Configuration.ExeFileAdjusted +
                               " to load.<br/><br/>" + e.Message;
                return false;
            }

            if (proc == null)
            {
                ErrorMessage = "Unable to load process: " + App.Configuration.ExeFileAdjusted;
                return false;
            }

            proc.Dispose();
            return true;
        }

        public bool KillServers()
        {
            // *** Find all of our instances and kill them first
            string procName = Path.GetFileNameWithoutExtension(App.Configuration.ExeFileAdjusted);
            string fileName = App.Configuration.ExeFileAdjusted.ToLower();


            try
            {
                var procs = Process.GetProcessesByName(procName);
                foreach (var proc in procs)
                {
                    // Name and full path are both compared, so an EXE with the same name in
                    // another folder is left alone; a process whose module can't be read
                    // (no access, or already exited) isn't ours and is skipped.
                    using (proc)
                    {
                        try
                        {
                            if (proc.MainModule.FileName.ToLower() == fileName)
                                proc.Kill();
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
                ErrorMessage = "Failed to delete Processes";
                return false;
            }


            return true;
        }

        /// <summary>
        /// Starts a single service and returns us the process wrapper object
        /// </summary>
        /// <param name="exeFile"></param>
        /// <returns></returns>
        public Process StartServer(string exeFile)
        {
            // The exeFile argument is not used; the configured EXE is always started, with its own
            // folder as working directory.
            var psi = new ProcessStartInfo(App.Configuration.ExeFileAdjusted);
            psi.WorkingDirectory = Path.GetDirectoryName(App.Configuration.ExeFileAdjusted);
            return Process.Start(psi);
        }

        /// <summary>
        /// Checks the Server and floats up and down
        /// the server count if requested. The server count doesn't
        /// equal the call count.
        ///
        /// Returns the number of servers requested
        /// 
        /// Monitors for the hosting EXE only
        /// </summary>
        /// <param name="serverCount"></param>
        /// <returns></returns>
        public int CheckServers(int serverCount)
        {
            // Returns 0 when disabled, -1 on failure, otherwise the number of processes started.
            if (serverCount == 0 || !App.Configuration.AutoStartServers)
                return 0;

            int loadedServers = 0;
            try
            {
                // *** Only count our EXEs that we know about
                string procName = Path.GetFileNameWithoutExtension(App.Configuration.ExeFileAdjusted);
                string fileName = App.Configuration.ExeFileAdjusted.ToLower();

                var procs = Process.GetProcessesByName(procName);
                int count = 0;
                
                foreach (var proc in procs)
                {
                    // A process whose module can't be read (no access, or already exited) isn't
                    // ours and isn't counted.
                    using (proc)
                    {
                        try
                        {
                            if (proc.MainModule.FileName.ToLower() == fileName)
                                count++;
                        }
                        catch
                        {
                        }
                    }
                }
                
                // Only the shortfall is started; extra processes are never stopped here.
                int servers = serverCount - count;

                if (servers > 0)
                {
                    for (int x = 0; x < servers; x++)
                    {
                        StartServer(App.Configuration.ExeFileAdjusted)?.Dispose();

                        loadedServers++;
                    }
                }
            }
            catch (Exception e)
            {
                ErrorMessage = "Failed to start Processes: " + e.Message;
                return -1;
            }
            return loadedServers;
        }
    }
}
