using System;
using ObriNo.Core.Model;

namespace RaceManagement.Core.Model
{
    /// <summary>
    /// Something that happened in a session (start, red flag, chequered flag), logged with when it
    /// happened. Persisted entity: members are virtual so NHibernate can build lazy-loading proxies.
    /// </summary>
    public class SessionEvent : IEntity
    {
        public virtual int Id { get; set; }
        public virtual Session Session { get; set; }
        public virtual SessionEventType Type { get; set; }
        public virtual DateTime EventDateTime { get; set; }
        public virtual TimeStamp? Timestamp { get; set; }
        public virtual string Text { get; set; }
    }
}
