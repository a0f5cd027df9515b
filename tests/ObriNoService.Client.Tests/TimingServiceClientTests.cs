/*
 * Tests the timing service client over a real WebSocket connection to a TestService on a loopback
 * address. Command replies must reach their own pending queries, and broadcasts must reach the
 * matching observable. Unanswered queries fail after a timeout, and cached queries keep only
 * successful replies, dropping them on a change notification. Connecting with nothing listening
 * returns false.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Model;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using Xunit;

namespace ObriNoService.Client.Tests
{
    public class TimingServiceClientTests
    {
        // A loopback address of its own, as the client always connects on port 2012.
        private const string ServiceIp = "127.0.0.42";

        /// <summary>
        /// Besides the client's own connect, this waits up to five seconds for the service to list
        /// a session, since Broadcast sends only to sessions the service already has.
        /// </summary>
        private static async Task<TimingServiceClient> Connect(TestService service)
        {
            var client = new TimingServiceClient(NullLogger.Instance, "ClientTests");
            Assert.True(await client.ConnectTo(ServiceIp, 5000));
            Assert.True(SpinWait.SpinUntil(() => service.GetAllSessions().Any(), 5000));
            return client;
        }

        [Fact]
        public async Task GetServerVersion_ReturnsTheServiceReply()
        {
            var command = new TestCommand<GetServerVersionArgs>(GetServerVersionArgs.Command, args =>
            {
                args.Result = new GetServerVersionArgs.Response { Success = true, Version = "4.2.1" };
                return new[] { args };
            });
            using var service = new TestService(ServiceIp, command);
            using var client = await Connect(service);

            var response = await client.GetServerVersion();

            Assert.True(response.Success);
            Assert.Equal("4.2.1", response.Version);
        }

        [Fact]
        public async Task Notification_ReachesItsObservable()
        {
            using var service = new TestService(ServiceIp);
            using var client = await Connect(service);
            // TrySetResult lets a later notification arrive without throwing; only the first one
            // is kept.
            var received = new TaskCompletionSource<SessionTimeChanged>();
            using var subscription = client.SessionTimeChanged.Subscribe(n => received.TrySetResult(n));

            service.Broadcast(SessionTimeChanged.Key, new SessionTimeChanged { Time = new TimeStamp(65250L), RunningTime = new TimeStamp(1000L) });

            var notification = await received.Task.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(65250L, notification.Time.LongValue);
            Assert.Equal(1000L, notification.RunningTime.LongValue);
        }

        [Fact]
        public async Task ConcurrentQueries_EachCompleteWithTheirOwnReply()
        {
            // The first request is held unanswered. The second is answered with its own args and
            // then the held ones, so replies arrive in the reverse of request order. Each task
            // must still complete with its own break id, 10 and 20.
            GetBreakArgs held = null;
            var command = new TestCommand<GetBreakArgs>(GetBreakArgs.Command, args =>
            {
                args.Result = new GetBreakArgs.Response { Success = true, Break = new BreakInfo { Id = args.BreakId, EventId = args.EventId } };
                if (held == null)
                {
                    held = args;
                    return new GetBreakArgs[0];
                }

                // The second request is answered first.
                return new[] { args, held };
            });
            using var service = new TestService(ServiceIp, command);
            using var client = await Connect(service);

            // Both queries are started before either is awaited, so both are pending when the
            // replies come.
            var first = client.GetBreak(1, 10);
            var second = client.GetBreak(1, 20);

            Assert.Equal(10, (await first).Break.Id);
            Assert.Equal(20, (await second).Break.Id);
        }

        [Fact]
        public async Task Query_WithoutReply_CompletesAsFailedAfterItsTimeout()
        {
            // The handler returns no args, so nothing is sent back and the client must give up on
            // its own; this test lasts as long as the client's timeout.
            var command = new TestCommand<GetServerVersionArgs>(GetServerVersionArgs.Command, args => new GetServerVersionArgs[0]);
            using var service = new TestService(ServiceIp, command);
            using var client = await Connect(service);

            var response = await client.GetServerVersion();

            Assert.False(response.Success);
            Assert.False(string.IsNullOrEmpty(response.Error));
        }

        /// <summary>
        /// A successful first reply is cached, so the second GetTracks never reaches the service
        /// and the count is one call. A failed reply is not kept, so the second query goes out
        /// again and the count is two calls.
        /// </summary>
        [Theory]
        [InlineData(true, 1)]
        [InlineData(false, 2)]
        public async Task CachedQuery_KeepsOnlyASuccessfulReply(bool success, int expectedCalls)
        {
            var command = TracksCommand(success);
            using var service = new TestService(ServiceIp, command);
            using var client = await Connect(service);

            await client.GetTracks(false);
            var response = await client.GetTracks(false);

            Assert.Equal(success, response.Success);
            Assert.Equal(expectedCalls, command.Calls);
        }

        [Fact]
        public async Task CachedQuery_IsFetchedAgainAfterItsChangeNotification()
        {
            var command = TracksCommand(true);
            using var service = new TestService(ServiceIp, command);
            using var client = await Connect(service);
            await client.GetTracks(false);
            var added = new TaskCompletionSource<TrackAdded>();
            using var subscription = client.TrackAdded.Subscribe(n => added.TrySetResult(n));

            service.Broadcast(TrackAdded.Key, new TrackAdded { TrackId = 2 });
            // Waiting for the notification to reach its observable ensures the client has handled
            // it before the next GetTracks, which must then go to the service again.
            await added.Task.WaitAsync(TimeSpan.FromSeconds(5));
            var response = await client.GetTracks(false);

            Assert.Equal(2, command.Calls);
            Assert.Equal(65000L, response.Tracks.Single().MinimumLaptime.Value.LongValue);
        }

        [Fact]
        public async Task ConnectTo_WithNoServiceListening_ReturnsFalse()
        {
            // No TestService is started here. xUnit runs a class's tests one at a time by default
            // and each earlier service was disposed, so nothing listens on this address.
            using var client = new TimingServiceClient(NullLogger.Instance, "ClientTests");

            Assert.False(await client.ConnectTo(ServiceIp, 5000));
        }

        /// <summary>
        /// Answers every GetTracks either with one track, id 1 with a minimum lap time of 65000, or
        /// with a failed response carrying an error.
        /// </summary>
        private static TestCommand<GetTracksArgs> TracksCommand(bool success)
        {
            return new TestCommand<GetTracksArgs>(GetTracksArgs.Command, args =>
            {
                args.Result = success
                    ? new GetTracksArgs.Response { Success = true, Tracks = new[] { new TrackInfo { TrackId = 1, Name = "Club", MinimumLaptime = new TimeStamp(65000L) } } }
                    : new GetTracksArgs.Response { Success = false, Error = "Database is locked" };
                return new[] { args };
            });
        }
    }
}
