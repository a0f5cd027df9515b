/*
 * Message reporting a failed result publish with text and exception.
 */
using System;

namespace RaceManagement.Core.Messages
{
    public class ResultPublishFailed
    {
        public string Message { get; set; }
        public Exception Exception { get; set; }
    }
}
