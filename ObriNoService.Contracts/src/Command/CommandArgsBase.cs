/*
 * Base request types: each derived request gets a RequestId, Guid.Empty until set, and the generic
 * form adds a typed Result slot.
 */
using System;

namespace ObriNoService.Contracts.Command
{
    public abstract class CommandArgsBase
    {
        public Guid RequestId { get; set; }
    }

    public abstract class CommandArgsBase<TResponse> : CommandArgsBase where TResponse : ICommandResponse
    {
        public TResponse Result{ get; set; }
    }
}
