/*
 * A WebClient whose requests can carry a timeout: when Timeout is set, each request it creates
 * gets that span as whole milliseconds, and otherwise the request keeps its default timeout.
 */
using System;
using System.Net;

namespace RaceManagement.Core.Infrastructure
{
    public class WebClientWithTimeout : WebClient
    {
        public TimeSpan? Timeout { get; set; }

        protected override WebRequest GetWebRequest(Uri address)
        {
            var result = base.GetWebRequest(address);
            if (result != null)
            {
                if (Timeout.HasValue)
                {
                    // The cast drops any fraction, so 1.5 ms becomes 1.
                    result.Timeout = (int)Timeout.Value.TotalMilliseconds;
                }
            }

            return result;
        }
    }
}
