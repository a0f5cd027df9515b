using System;
using System.Runtime.CompilerServices;

namespace RaceManagement.Core.Infrastructure
{
    /// <summary>
    /// Times a block of work: the returned handle is disposed when the block ends. The command name
    /// is a delegate, so it is only read when the timing is written out.
    /// </summary>
    public interface IInstrumentation
    {
        IDisposable Instrument([CallerMemberName] string methodName = null, Func<string> commandName = null);

        IDisposable Instrument(Type type, string methodName);

        void LogException(string message);
    }
}
