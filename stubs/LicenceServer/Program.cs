// Stand-in for the outside licensing server: runs the refusing server until Ctrl+C.
using System;
using System.Threading;

namespace LicenceServer
{
    public static class Program
    {
        /// <summary>
        /// Usage: LicenceServer [prefix], default http://127.0.0.1:5080/ (point the LicenceServerUrl
        /// app setting at it, without the trailing slash).
        /// </summary>
        public static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            using (new RefusingLicenceServer(prefix))
            {
                Console.WriteLine($"Licence server stand-in refusing every licence on {prefix}; Ctrl+C stops it");
                stop.Wait();
            }
        }
    }
}
