/*
 * Carries the raw decoder text that could not be recognized, under a fixed message, and exposes it
 * unchanged through RawMessage.
 */
using System;

namespace RaceManagement.Timing.Engine.Interface
{
    public class UnknownMessageException : ApplicationException
    {
        private readonly string _rawMessage;

        public UnknownMessageException(string rawMessage)
            : base("Unknown message from decoder")
        {
            _rawMessage = rawMessage;
        }

        public string RawMessage
        {
            get { return _rawMessage; }
        }
    }
}
