/*
 * Checks ReactiveMessenger in two modes. Built with true, a message reaches the current
 * subscribers of its type by the time Send returns. Built with no argument, the test waits for
 * delivery within a time limit.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ObriNo.Core;
using Xunit;

namespace ObriNo.Tests
{
    public class ReactiveMessengerTests
    {
        [Fact]
        public void InlineMessenger_DeliversToEverySubscriberOfTheType_Only()
        {
            IMessenger messenger = new ReactiveMessenger(true);
            var first = new List<string>();
            var second = new List<string>();
            var numbers = new List<int>();

            // Nobody is registered yet, so this message is not kept for later subscribers.
            messenger.Send("before anyone listens");
            using (messenger.Register<string>().Subscribe(first.Add))
            using (messenger.Register<string>().Subscribe(second.Add))
            using (messenger.Register<int>().Subscribe(numbers.Add))
            {
                messenger.Send("lap");
            }
            messenger.Send("after unsubscribe");

            Assert.Equal(new[] { "lap" }, first);
            Assert.Equal(new[] { "lap" }, second);
            Assert.Empty(numbers);
        }

        [Fact]
        public async Task DefaultMessenger_DeliversInTheBackground()
        {
            IMessenger messenger = new ReactiveMessenger();
            // Continuations run asynchronously, so TrySetResult does not run the rest of the test
            // on the messenger's delivery thread.
            var received = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);

            using (messenger.Register<int>().Subscribe(x => received.TrySetResult(x)))
            {
                messenger.Send(42);
                // The five-second delay turns a lost message into a failure rather than a hang.
                var done = await Task.WhenAny(received.Task, Task.Delay(TimeSpan.FromSeconds(5)));

                Assert.Same(received.Task, done);
                Assert.Equal(42, await received.Task);
            }
        }
    }
}
