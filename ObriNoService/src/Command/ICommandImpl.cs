using System;
using ObriNoService.Contracts.Command;

namespace ObriNoService.Command
{
    /// <summary>
    /// The work behind one web socket command: resolved per request by CommandBase, run with the
    /// deserialised args and disposed once the reply has gone.
    /// </summary>
    public interface ICommandImpl<TArgs, TResponse> : IDisposable
        where TArgs : CommandArgsBase<TResponse>
        where TResponse : ICommandResponse
    {
        /// <summary>
        /// True when the client runs on the same machine as the service.
        /// </summary>
        bool IsLocal { get; set; }

        TResponse Execute(TArgs args);

        /// <summary>
        /// Runs after a successful response has been sent to the client.
        /// </summary>
        void OnCommandExecuted(TResponse response);
    }
}
