/*
 * Tests that Rei2Photocell aligns unit-clock events to decoder time, using DispatchProxy fakes for
 * the decoder and serial port. The port returns queued frames after a 200 ms pause each and
 * cancels listening once the queue is empty.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Model;
using RaceManagement.Timing.Engine.Interface;
using RaceManagement.Timing.Engine.Interface.Microgate;
using Xunit;

namespace RaceManagement.Timing.Engine.Tests
{
    public class Rei2PhotocellTests
    {
        [Fact]
        public void AStartBeforeAnySyncAlignsLaterEventsToTheDecodersTime()
        {
            var decoder = DispatchProxy.Create<IDecoderProxy, Fake>();
            ((Fake)(object)decoder).Answer = name => name switch
            {
                "get_AuxMessageReceived" => Observable.Never<AuxMessage>(),
                "GetCurrentTimestamp" => Task.FromResult(new RawTimeStamp(60.0)),
                _ => null
            };
            // the start at 10:00:00.00 on the unit's clock, then cell 3 at 10:00:01.50
            var reads = new Queue<string>(new[] { "\u000210:00:00:000000000\u0003", "\u000210:00:01:500000031\u0003" });
            var port = DispatchProxy.Create<ISerialPort, Fake>();
            using var listening = new CancellationTokenSource();
            ((Fake)(object)port).Answer = name =>
            {
                Thread.Sleep(200);
                // Once both frames are read, the token is cancelled and an empty read is returned.
                if (reads.Count == 0) listening.Cancel();
                return Encoding.ASCII.GetBytes(reads.Count == 0 ? "" : reads.Dequeue());
            };
            var photocell = new Rei2Photocell("COM1", decoder, port, NullLogger.Instance);
            var received = new List<AuxMessage>();
            photocell.AuxMessageReceived.Subscribe(received.Add);

            photocell.BeginListen(listening.Token);

            // Worked: the start maps to decoder time 60.0, and the cell event 1.5 s later on the
            // unit clock lands at 60.0 + 1.5 = 61.5.
            Assert.Equal(new RawTimeStamp(61.5), received[1].Timestamp);
        }

        public class Fake : DispatchProxy
        {
            public Func<string, object> Answer;

            protected override object Invoke(MethodInfo targetMethod, object[] args) => Answer(targetMethod.Name);
        }
    }
}
