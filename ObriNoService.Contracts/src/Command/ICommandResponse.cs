/*
 * Members a command reply exposes: its command id, a success flag, an error text and the elapsed
 * server time.
 */
using System;

namespace ObriNoService.Contracts.Command
{
    public interface ICommandResponse
    {
        string CommandId { get; }

        bool Success { get; set; }

        string Error { get; set; }

        TimeSpan ElapsedServerTime { get; set; }
    }
}
