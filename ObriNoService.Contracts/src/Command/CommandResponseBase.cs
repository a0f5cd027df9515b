/*
 * Shared response fields; Success is false, Error null and ElapsedServerTime zero until a handler
 * sets them, while CommandId comes from each subclass.
 */
using System;

namespace ObriNoService.Contracts.Command
{
    public abstract class CommandResponseBase : ICommandResponse
    {
        public abstract string CommandId { get; }
        public bool Success { get; set;}
        public string Error { get; set;}
        public TimeSpan ElapsedServerTime { get; set; }
    }
}
