using System.IO;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace WebConnectionWebServer
{
    public class Program
    {
        /// <summary>
        /// Starts the web server. --webroot names the web root (else the current folder);
        /// --urls the addresses it listens on.
        /// </summary>
        public static void Main(string[] args)
        {
            CreateHostBuilder(args).Build().Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args)
        {
            string webRoot = new ConfigurationBuilder().AddCommandLine(args).Build()["webroot"];

            return Host.CreateDefaultBuilder(args)
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    webBuilder.UseWebRoot(Path.GetFullPath(webRoot ?? Directory.GetCurrentDirectory()));
                    webBuilder.UseStartup<Startup>();
                });
        }
    }
}
