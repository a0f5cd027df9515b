/*
 * Immutable pair tying an error message to the loop it concerns, both set only by the constructor.
 */
using RaceManagement.Core.Model;

namespace RaceManagement.Timing.Engine.Interface
{
    public struct ConnectionError
    {
        public ConnectionError(Loop loop, string message)
        {
            Loop = loop;
            Message = message;
        }

        public Loop Loop { get; }
        public string Message { get; }
    }
}
