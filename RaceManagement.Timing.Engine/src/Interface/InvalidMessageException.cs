/*
 * Exception for a message that cannot be handled, keeping the raw text that failed in RawMessage,
 * separate from the description passed to the base class.
 */
using System;

namespace RaceManagement.Timing.Engine.Interface
{
    public class InvalidMessageException : ApplicationException
    {
        private readonly string _rawMessage;

        public InvalidMessageException(string message, string rawMessage)
            : base(message)
        {
            _rawMessage = rawMessage;
        }


        public string RawMessage
        {
            get { return _rawMessage; }
        }
    }
}
