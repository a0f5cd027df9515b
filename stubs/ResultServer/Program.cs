// Stand-in for the outside result services: keeps uploads in a folder until Ctrl+C.
using System;
using System.IO;
using System.Threading;

namespace ResultServer
{
    public static class Program
    {
        /// <summary>
        /// Usage: ResultServer [folder] [prefix], default ./received and http://127.0.0.1:5070/
        /// (give promoters a ResultApiUri and UkartUrl on it, and point the ClientAdminStatsUrl app
        /// setting at http://127.0.0.1:5070/api/v1/timingStats).
        /// </summary>
        public static void Main(string[] args)
        {
            var folder = Path.GetFullPath(args.Length > 0 ? args[0] : "received");
            var prefix = args.Length > 1 ? args[1] : "http://127.0.0.1:5070/";
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            using (new FolderResultServer(prefix, folder))
            {
                Console.WriteLine($"Result server stand-in keeping uploads in {folder} on {prefix}; Ctrl+C stops it");
                stop.Wait();
            }
        }
    }
}
