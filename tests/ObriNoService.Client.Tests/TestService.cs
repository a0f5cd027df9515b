using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ObriNo.Core.Infrastructure.Serialization.Utf8Json;
using ObriNoService.Contracts.Command;
using SuperSocket.WebSocket;
using SuperSocket.WebSocket.SubProtocol;

namespace ObriNoService.Client.Tests
{
    /// <summary>
    /// A small timing service for the tests: the WebSocket server of the service's own transport,
    /// on the port the client connects to, writing and reading JSON with the service's serializer.
    /// Each command replies with the args it is given back, as the service's commands do.
    /// </summary>
    public sealed class TestService : WebSocketServer, IDisposable
    {
        private static readonly Utf8Serializer Serializer = new Utf8Serializer();

        public TestService(string ip, params ISubCommand<WebSocketSession>[] commands)
            : base(new[] { new TestProtocol(commands) })
        {
            Setup(ip, 2012);
            Start();
        }

        public override object JsonDeserialize(string json, Type type) => Serializer.Deserialize(json, type);

        public override string JsonSerialize(object target) => Serializer.Serialize(target);

        public void Broadcast(string name, object message)
        {
            foreach (var session in GetAllSessions().ToList())
            {
                session.Send(name + " " + JsonSerialize(message));
            }
        }

        public void Dispose() => Stop();

        private sealed class TestProtocol : ISubProtocol<WebSocketSession>
        {
            private readonly Dictionary<string, ISubCommand<WebSocketSession>> _commands;

            public TestProtocol(IEnumerable<ISubCommand<WebSocketSession>> commands)
            {
                _commands = commands.ToDictionary(c => c.Name);
            }

            public bool TryGetCommand(string name, out ISubCommand<WebSocketSession> command) => _commands.TryGetValue(name, out command);
        }
    }

    /// <summary>
    /// Runs reply on each request; the args it returns are sent back, in that order.
    /// </summary>
    public sealed class TestCommand<TArgs> : JsonSubCommand<TArgs> where TArgs : CommandArgsBase
    {
        private readonly string _name;
        private readonly Func<TArgs, IEnumerable<TArgs>> _reply;
        private int _calls;

        public TestCommand(string name, Func<TArgs, IEnumerable<TArgs>> reply)
        {
            _name = name;
            _reply = reply;
        }

        public override string Name => _name;

        public int Calls => _calls;

        protected override void ExecuteJsonCommand(WebSocketSession session, TArgs args)
        {
            Interlocked.Increment(ref _calls);
            foreach (var reply in _reply(args))
            {
                SendJsonMessage(session, reply);
            }
        }
    }
}
