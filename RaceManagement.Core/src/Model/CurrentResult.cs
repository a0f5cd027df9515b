using System.Collections.Generic;

namespace RaceManagement.Core.Model
{
    /// <summary>
    /// A session's running order at one moment.
    /// </summary>
    public struct CurrentResult
    {
        public CurrentResult(Session session, IList<CompetitorInfo> result)
        {
            Session = session;
            Result = result;
        }

        public Session Session { get; }

        public IList<CompetitorInfo> Result { get; }
    }
}
