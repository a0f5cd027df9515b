// Stand-in for the outside release server: serves a folder until Ctrl+C.
using System;
using System.IO;
using System.Threading;

namespace ReleaseServer
{
    public static class Program
    {
        /// <summary>
        /// Usage: ReleaseServer [folder] [prefix], default the current folder and
        /// http://127.0.0.1:5090/ (point the ReleaseServerUrl app setting at it, without the
        /// trailing slash).
        /// </summary>
        public static void Main(string[] args)
        {
            var folder = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
            var prefix = args.Length > 1 ? args[1] : "http://127.0.0.1:5090/";
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            using (new FolderReleaseServer(prefix, folder))
            {
                Console.WriteLine($"Release server stand-in serving {folder} on {prefix}; Ctrl+C stops it");
                stop.Wait();
            }
        }
    }
}
