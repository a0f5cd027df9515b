using System;

namespace RaceManagement.Core.Model.SessionTypes
{
    /// <summary>
    /// A note from the officials on a session under investigation; stored with the session.
    /// </summary>
    public class InvestigatoryComment
    {
        public string Comment { get; set; }

        public DateTime? CommentTime { get; set; }
    }
}
