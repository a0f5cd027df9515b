// Decoder stand-in: console front end of the P3 decoder simulator.
//
//   DecoderSimulator [--address 127.0.0.1] [--port 5403] [--file passings.txt]
//
// Passing lines are read from the file, then from stdin:
//   <transponder>               a passing now
//   <transponder> <seconds>     a passing that many seconds after the simulator started
//   <transponder> <HH:mm:ss.fff> a passing at that local time today
//   wait <seconds>              pause before the next line
//   # ...                       a comment
// The simulator keeps serving after the input ends, until it is stopped.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;

namespace DecoderSimulator
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var address = IPAddress.Loopback;
            var port = 5403;
            string file = null;
            for (var i = 0; i < args.Length - 1; i++)
            {
                switch (args[i])
                {
                    case "--address":
                        address = IPAddress.Parse(args[++i]);
                        break;
                    case "--port":
                        port = int.Parse(args[++i], CultureInfo.InvariantCulture);
                        break;
                    case "--file":
                        file = args[++i];
                        break;
                }
            }

            var start = DateTime.UtcNow;
            using var server = new DecoderServer(address, port);
            server.Log += m => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {m}");
            server.Start();
            Console.WriteLine($"P3 decoder simulator listening on {address}:{server.Port}");

            if (file != null)
            {
                foreach (var line in File.ReadAllLines(file))
                {
                    Handle(server, start, line);
                }
            }

            string input;
            while ((input = Console.ReadLine()) != null)
            {
                Handle(server, start, input);
            }

            Console.WriteLine("input done - still serving (Ctrl+C to stop)");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        /// <summary>
        /// Sends the passing (or waits) that one input line asks for.
        /// </summary>
        public static void Handle(DecoderServer server, DateTime startUtc, string line)
        {
            var parts = line.Trim().Split(new[] { ' ', '\t', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || parts[0].StartsWith("#"))
            {
                return;
            }

            if (parts[0] == "wait")
            {
                Thread.Sleep(TimeSpan.FromSeconds(double.Parse(parts[1], CultureInfo.InvariantCulture)));
                return;
            }

            if (!int.TryParse(parts[0], out var transponder))
            {
                Console.WriteLine($"ignored: {line}");
                return;
            }

            var time = DateTime.UtcNow;
            if (parts.Length > 1)
            {
                time = parts[1].Contains(":")
                    ? DateTime.Today.Add(TimeSpan.Parse(parts[1], CultureInfo.InvariantCulture)).ToUniversalTime()
                    : startUtc.AddSeconds(double.Parse(parts[1], CultureInfo.InvariantCulture));
            }

            server.SendPassing(transponder, time);
        }
    }
}
