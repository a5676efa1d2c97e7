// Stand-in for the back-end application server of File messaging, a separate host that can't be
// had here. It polls the temp folder for wc_*.tmp message files, claims each one, and writes an
// HTTP response computed from the request it read to the message's Output File, then the .ret file.
// Usage: BackEndServer [tempFolder]; with no argument it serves web/temp, the shipped TempPath.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

const string separator = "\r\n#@$ FORM VARIABLES $@#\r\n";

string tempPath = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "..", "..", "web", "temp");
Directory.CreateDirectory(tempPath);

while (true)
{
    foreach (string messageFile in Directory.GetFiles(tempPath, "wc_*.tmp"))
    {
        // The rename claims the message: a second copy of this server finds it gone.
        string claimedFile = Path.ChangeExtension(messageFile, ".wrk");
        try
        {
            File.Move(messageFile, claimedFile);
        }
        catch (IOException)
        {
            continue;
        }

        // The web server may still be writing the file: wait until the separator is there.
        string message = File.ReadAllText(claimedFile);
        for (int tries = 0; tries < 100 && !message.Contains(separator); tries++)
        {
            Thread.Sleep(10);
            message = File.ReadAllText(claimedFile);
        }
        File.Delete(claimedFile);

        int at = message.IndexOf(separator);
        if (at < 0)
            continue;

        var variables = new Dictionary<string, string>();
        foreach (string pair in message.Substring(0, at).Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = pair.Split('=', 2);
            variables[WebUtility.UrlDecode(parts[0])] = parts.Length > 1 ? WebUtility.UrlDecode(parts[1]) : "";
        }

        if (!variables.TryGetValue("Output File", out string outputFile))
            continue;

        string body = "REQUEST_METHOD: " + variables.GetValueOrDefault("REQUEST_METHOD") + "\r\n" +
                      "SCRIPT_NAME: " + variables.GetValueOrDefault("SCRIPT_NAME") + "\r\n" +
                      "QUERY_STRING: " + variables.GetValueOrDefault("QUERY_STRING") + "\r\n" +
                      "Body: " + message.Substring(at + separator.Length) + "\r\n";

        File.WriteAllText(outputFile, "HTTP/1.1 200 OK\r\nContent-Type: text/plain; charset=utf-8\r\n\r\n" + body);
        File.WriteAllText(Path.ChangeExtension(outputFile, ".ret"), "");
    }

    Thread.Sleep(50);
}
