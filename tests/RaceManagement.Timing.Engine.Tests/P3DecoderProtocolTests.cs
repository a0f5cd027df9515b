/*
 * Tests the P3 passing path in two ways. End to end, a DecoderServer on a loopback port sends
 * passings, and Tranx3TcpDecoderProxy reads them and publishes them through PassingReceived into a
 * blocking queue, from which the test takes each passing, waiting up to 10 seconds. Directly, a
 * record built with P3Record is parsed, then parsed again after one byte is flipped.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Threading.Tasks;
using DecoderSimulator;
using RaceManagement.Core.Model;
using RaceManagement.Timing.Engine.Interface;
using RaceManagement.Timing.Engine.Interface.MyLaps.Tranx3;
using Xunit;

namespace RaceManagement.Timing.Engine.Tests
{
    /// <summary>
    /// The engine's P3 reader against the bytes the decoder stand-in sends.
    /// </summary>
    public class P3DecoderProtocolTests
    {
        [Fact]
        public async Task Tranx3Proxy_ReadsTransponderTimeAndNumber_OfEachPassingTheDecoderSends()
        {
            // Port 0 lets the system choose a free port, and the proxy connects to whichever port
            // decoder.Port reports.
            using var decoder = new DecoderServer(IPAddress.Loopback, 0);
            decoder.Start();
            using var proxy = new Tranx3TcpDecoderProxy(IPAddress.Loopback, decoder.Port) { Loop = new Loop { Name = "SF" } };
            var received = new BlockingCollection<PassingRecord>();
            // Subscribing before Connect ensures that a passing published soon after connecting is
            // not missed.
            using var subscription = proxy.PassingReceived.Subscribe(received.Add);

            Assert.True(await proxy.Connect());
            var start = new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc);
            decoder.SendPassing(101, start);
            // 0x8E8D8F holds the record's start, escape and end bytes, which must be escaped on the wire.
            decoder.SendPassing(0x8E8D8F, start.AddSeconds(41.234));

            var first = Take(received);
            var second = Take(received);
            Assert.Equal((101, 1), (first.TransponderNumber, first.PassingNumber));
            Assert.Equal((0x8E8D8F, 2), (second.TransponderNumber, second.PassingNumber));
            // The two passings are 41.234 s apart and the timestamps differ by 41234, so one
            // timestamp unit is one millisecond.
            Assert.Equal(41234L, second.Timestamp.LongValue - first.Timestamp.LongValue);
            // The timestamp counts milliseconds since the Unix epoch, so the first passing maps
            // back to the start time exactly.
            Assert.Equal(start, DateTime.UnixEpoch.AddMilliseconds(first.Timestamp.LongValue));
        }

        [Fact]
        public void Parse_RejectsARecordWhoseCrcDoesNotMatch()
        {
            var record = P3Record.Build(P3Record.Passing, new[]
            {
                P3Record.Field(0x01, P3Record.U32(7)),
                P3Record.Field(0x03, P3Record.U32(101)),
            });
            // The unchanged record parses first, so the failure below comes only from the altered
            // byte.
            Assert.Equal(101u, ((P3PassingMessage)P3Message.Parse(record)).Transponder);

            // Flipping the low bit of the third byte from the end alters the record after it was
            // built, so the CRC it carries no longer matches.
            record[record.Length - 3] ^= 0x01;
            Assert.ThrowsAny<Exception>(() => P3Message.Parse(record));
        }

        /// <summary>
        /// The timeout makes a lost passing fail the test with a message instead of leaving it
        /// waiting.
        /// </summary>
        private static PassingRecord Take(BlockingCollection<PassingRecord> received)
        {
            Assert.True(received.TryTake(out var passing, TimeSpan.FromSeconds(10)), "no passing arrived from the decoder");
            return passing;
        }
    }
}
