/*
 * Routes messages by their static type to per-type Rx subjects. Register hands out the subject for
 * a type, creating it on first use, and Send pushes a message to it either on the caller's thread
 * or on a thread-pool task. Only subscribers present when OnNext runs receive a message; earlier
 * sends are not replayed.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Subjects;
using System.Threading.Tasks;

namespace ObriNo.Core
{
    public class ReactiveMessenger : IMessenger
    {
        private readonly Guid _id = Guid.NewGuid();
        private readonly bool _publishInline;
        private readonly Dictionary<Type, object> _observables = new Dictionary<Type, object>();

        public ReactiveMessenger() : this(false)
        {
        }

        public ReactiveMessenger(bool publishInline)
        {
            _publishInline = publishInline;
        }

        public IObservable<TMessage> Register<TMessage>()
        {
            return GetSubject<TMessage>();
        }

        public void Send<TMessage>(TMessage message)
        {
            if (_publishInline)
            {
                DoSend(message);
                return;
            }
            // Each send is its own task, so messages sent in a row may reach subscribers out of
            // order and on different threads.
            Task.Run(() => { DoSend(message); });
        }

        private void DoSend<TMessage>(TMessage message)
        {
            var subject = GetSubject<TMessage>();
            subject.OnNext(message);
        }

        /// <summary>
        /// The dictionary is locked, since background sends may call this from several threads at
        /// once.
        /// </summary>
        private Subject<TMessage> GetSubject<TMessage>()
        {
            lock (_observables)
            {
                if (_observables.TryGetValue(typeof(TMessage), out var ret))
                    return (Subject<TMessage>) ret;

                var subject = new Subject<TMessage>();
                _observables[typeof(TMessage)] = subject;
                return subject;
            }
        }
    }
}
