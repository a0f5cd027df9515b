// Stand-in for SuperSocket's WebSocket server (SuperSocket.WebSocket.SubProtocol): written from the timing service's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SuperSocket.WebSocket.SubProtocol
{
    /// <summary>
    /// The sub protocol a server uses when it is given none: one instance of every concrete sub
    /// command class with a parameterless constructor in the given assemblies, found by its Name.
    /// </summary>
    public class BasicSubProtocol<TWebSocketSession> : ISubProtocol<TWebSocketSession>
        where TWebSocketSession : WebSocketSession<TWebSocketSession>, new()
    {
        private readonly Dictionary<string, ISubCommand<TWebSocketSession>> _commands =
            new Dictionary<string, ISubCommand<TWebSocketSession>>(StringComparer.OrdinalIgnoreCase);

        public BasicSubProtocol(params Assembly[] commandAssemblies)
        {
            var commandTypes = commandAssemblies
                .SelectMany(a => a.GetTypes())
                .Where(t => t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters
                            && typeof(ISubCommand<TWebSocketSession>).IsAssignableFrom(t)
                            && t.GetConstructor(Type.EmptyTypes) != null);

            foreach (var type in commandTypes)
            {
                var command = (ISubCommand<TWebSocketSession>)Activator.CreateInstance(type);
                _commands[command.Name] = command;
            }
        }

        public bool TryGetCommand(string name, out ISubCommand<TWebSocketSession> command)
        {
            return _commands.TryGetValue(name, out command);
        }
    }
}
