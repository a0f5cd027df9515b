using System;

namespace ObriNoService.Command
{
    /// <summary>
    /// An expected failure of a command: the client gets its message, but it is not logged as an
    /// error.
    /// </summary>
    public class NotLoggedException : Exception
    {
        public NotLoggedException(string message)
            : base(message)
        {
        }
    }
}
