/*
 * Keeps a server count, a timeout that starts at 10000 and an error message as plain get/set
 * properties, next to load and unload methods whose bodies only return constants: LoadServers
 * gives true, LoadServer and GetServer give null, and both unload methods give false.
 */
using System;

namespace Westwind.WebConnection
{
    public class FileServerManager : IDisposable
	{
        public int ServerCount
        {
            get { return _ServerCount; }
            set { _ServerCount = value; }
        }
        private int _ServerCount;

        public int Timeout
        {
            get { return _Timeout; }
            set { _Timeout = value; }
        }
        private int _Timeout = 10000;

        public string ErrorMessage
        {
            get { return _ErrorMessage; }
            set { _ErrorMessage = value; }
        }
        private string _ErrorMessage = "";
        



        public FileServerManager()
        {

        }

        public bool LoadServers()
        {
            return true;
        }

        /// <param name="instance">1 based offset of the instance</param>
        public ComServerInstance LoadServer(int instance)
        {
            return null;
        }

        public ComServerInstance GetServer(WebConnectionHandler handler)
        {
            return null;
        }
        
        public bool UnloadServers()
        {
            return false;
        }

        public bool UnloadServer(int instance)
        {
            return false;
        }

        /// <summary>
        /// Disposing calls UnloadServers and ignores its false result.
        /// </summary>
        public void Dispose()
        {
            this.UnloadServers();
        }
    }
}
