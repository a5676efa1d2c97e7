using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;



namespace Westwind.WebConnection
{
    /// <summary>
    /// FileMessage Processor is an outgoing request processor that handles
    /// synchronous file based messaging. Uses temporary files written to the
    /// server under the ~/temp folder.
    ///
    /// This model uses file IO to handle request data. The output content
    /// is written by the server application, fowlled by a .ret file.
    /// The Web class that handles the request monitors the Ret file for output 
    /// generation and once available sends the output back in the HTTP Response.
    /// </summary>
    public class FileProcessor : BaseProcessor
    {
        // deletes old files every 20 timed out requests
        public static int hitDeleteCounter = 20;

        /// <summary>
        /// Set once a timed out request has been retried, so it is retried only once.
        /// </summary>
        private bool retried;


        public FileProcessor(WebConnectionHandler handler) : base(handler)
        {
            
        }

            
        /// <summary>
        /// Main method this processor runs. Creates the .tmp file for the server
        /// and waits on return of the response.
        /// </summary>
        /// <returns></returns>
        public override async Task<bool> ProcessRequest()
        {
            // The message file name is the prefix, "_" and RequestId, lowercased. For example,
            // prefix "wc" and id "AB12" give "wc_ab12.tmp" under the temp path.
            string tempFile = Path.Combine(App.Configuration.TempPathAdjusted, 
                                           (App.Configuration.TempFilePrefix + "_" + Handler.RequestId).ToLower() + ".tmp");
                        
            // The .out (response body) and .ret (completion flag) files share the .tmp base name
            // and differ only in extension.
            string outputFile = Path.ChangeExtension(tempFile, ".out");
            string returnFile = Path.ChangeExtension(tempFile, ".ret");
            MemoryStream outputMemStream = null;

            // This is set before GetInputData is called. Keep that order if the input data is
            // built from the server variables, so the .out path travels with the message.
            Handler.ContextHelper.WriteServerVariable("Output+File", outputFile);
            var utf8InputByteArray = Handler.ContextHelper.GetInputData();

            // With no input there is nothing to send, so no message file is written. The request
            // fails with a 500.
            if (utf8InputByteArray == null || utf8InputByteArray.Length == 0)
            {
                Handler.LogMessage("No input data received in FileProcessor.ProcessRequest"); 
                // we couldn't write the file - send an error message back
                await Handler.ErrorResponse("No input data received","The server didn't generate any input server variables",
                        "Exception", 500, false);
                return false;                
            }
            
            if (App.Configuration.LogDetail)
            {
                Handler.LogMessage("Writing message file.");
            }

            // The first write assumes the temp folder exists. On any failure, the catch creates
            // the folder and tries the write once more.
            try
            {
                using ( FileStream fs = new FileStream(tempFile,FileMode.Create, FileAccess.Write ) ) 
                {
                    fs.Write(utf8InputByteArray  ,0,utf8InputByteArray.Length );            
                }
            }
            catch
            {
                // possibly check for existence of directory
                bool lbFileCreated = false;

                try 
                {
                    if (!Directory.Exists(Path.GetDirectoryName(tempFile)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(tempFile));
                    }

                    using ( FileStream fs = new FileStream(tempFile,FileMode.Create, FileAccess.Write ) ) 
                    {
                        fs.Write(utf8InputByteArray  ,0,utf8InputByteArray.Length );            
                    }
                    lbFileCreated = true;
                }
                catch
                {}

                // Only a failed second attempt reaches here. The web server's account name is
                // included because permissions are the other likely cause.
                if (lbFileCreated == false)
                {
                    Handler.LogMessage("Couldn't create FileProcessor message file: " + tempFile);

                    // we couldn't write the file - send an error message back
                    await Handler.ErrorResponse("Couldn't create message file","Unable to write to the output file at: " + tempFile + 
                                              "<p>Either the path doesn't exist or the Web Server user account " +
                                              Environment.UserName + " doesn't have " +
                                              " permissions to write to this path.</p>",
                                              "Exception", 500, false);
                    return false;
                }
                
            }


            if (App.Configuration.LogDetail)
            {
                Handler.LogMessage("Waiting for .ret file.");
            }

            // *** Wait for the .ret (return) file to appear
            DateTime timeout = DateTime.UtcNow.AddSeconds(App.Configuration.Timeout);

            bool completed = false;

            while (!completed)
            {
                FileStream fs = null;
                // Opening the .ret file throws while it is absent or still locked. That is
                // swallowed and means "not ready yet", so the loop polls every 50ms. For a Timeout
                // of 30 that is about 600 polls.
                try
                {
                    fs = new FileStream(returnFile,FileMode.Open, FileAccess.Read);            
                }
                catch
                {}
                

                // **** The Ret file is available -> response is done
                if (fs != null)
                {
                    // The handle has to be closed before File.Delete can remove the .ret file.
                    fs.Close();
                    File.Delete(returnFile);

                    try 
                    {
                        // The whole .out file is copied into memory so it can be deleted before
                        // the response is sent.
                        using ( FileStream fs2 = new FileStream(outputFile,FileMode.Open, FileAccess.Read) )
                        {
                            outputMemStream = new MemoryStream();
                            fs2.CopyTo(outputMemStream);
                        }   
                    }
                    catch( Exception ex) 
                    {
                        Handler.LogMessage("Couldn't read .out file output from Web Connection server: " + outputFile + " " + ex.Message);
                        await Handler.ErrorResponse("Unable to retrieve Server Output","We failed to pick up server output from the Server. This most likely is a path or permissions configuration issues.",
                            "OutputFile", 500, false);
                        
                        if (outputMemStream != null)
                            outputMemStream.Dispose();

                        return false;
                    }

                    // The .out file is deleted only after a successful copy. On a read failure it
                    // stays until DeleteOldTempFiles removes it.
                    File.Delete(outputFile);
                    completed = true;

                    Thread.Sleep(1);
                    break;
                }

                // stop waiting once the timeout has elapsed
                if (DateTime.UtcNow.CompareTo(timeout) > 0)
                    break;

                // slow down if timeout hasn't elapsed yet
                Thread.Sleep(50);
            }

            // On timeout with AutoStartServers, if CheckServers returns more than zero, the whole
            // request runs again from the top, once. It rewrites the same .tmp name and gets a
            // fresh deadline.
            if (!completed)
            {
                // try to restart the servers if autostart is enabled
                if (App.Configuration.AutoStartServers)
                {
                    FileManager fileManager = new FileManager(Handler);
                        
                    // run through restart and retry from top.                        
                    if (fileManager.CheckServers(App.Configuration.ServerCount) > 0 && !retried)
                    {   
                        // retrun to top and try again
                        retried = true;
                        return await ProcessRequest();
                    }
                }
                
                // The counter starts at 20, so the first timeout (21) cleans up at once. After the
                // reset to 0, the next cleanup comes on the 21st timeout.
                var hits = Interlocked.Increment(ref hitDeleteCounter);

                if (hits > 20)
                {
                    hitDeleteCounter = 0;
                    DeleteOldTempFiles();
                }
                // The unanswered message file is removed on timeout. Any later .out/.ret files are
                // left to DeleteOldTempFiles.
                File.Delete(tempFile);

                Handler.LogMessage("File request timed out.");
                await Handler.ErrorResponse("Request Timeout","This request took longer than the allotted timeout interval and was aborted",
                    "Timeout", 500, false);
                return false;
            }

            if (App.Configuration.LogDetail)
            {
                Handler.LogMessage( "Response retrieval completed: " + (completed ? "completed" : "* timed out *"));
            }
            
            Handler.ContextHelper.ResponseOutput = outputMemStream;
            
            return true;
        }

        /// <summary>
        /// Deletes old temporary files that may be left over
        /// due to abnormal shutdowns.
        /// 
        /// The TemptFiles are left around for a period for debugging
        /// and are cleaned up periodically.
        /// </summary>
        private void DeleteOldTempFiles()
        {
            // This matches every file of this prefix, for example "wc_*.*", so .tmp, .out and .ret
            // files are all candidates.
            string[] files = Directory.GetFiles(App.Configuration.TempPathAdjusted, App.Configuration.TempFilePrefix + "_*.*");
            foreach(string file in files) 
            {
                // A file goes once its last access is older than three timeouts, for example 90
                // seconds for a Timeout of 30. Files that can't be deleted, such as ones still in
                // use, are skipped silently.
                if ( File.GetLastAccessTimeUtc(file).AddSeconds(App.Configuration.Timeout*3) < DateTime.UtcNow)
                    try
                    {
                        File.Delete(file);
                    }
                    catch
                    {}  
            }
        }
    }
}
