/*
 * Booking of a competitor onto an event, holding its list of booked sessions. Next-session and
 * count properties are computed from that list each time they are read, using each session's
 * Started flag and StartTime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Model;

namespace RaceManagement.Core.Model;

public class EventCompetitorBooking : IEntity
{
    public EventCompetitorBooking()
    {
        // The list starts empty, so the counts and NextSession work on a new booking until
        // Sessions is reassigned.
        Sessions = new List<BookedSession>();
    }

    public virtual int Id { get; set; }

    public virtual BookingType BookingType { get; set; }

    public virtual IList<BookedSession> Sessions { get; set; }

    /// <summary>
    /// Returns the unstarted session with the earliest StartTime, or null if every session has
    /// started or the list is empty.
    /// </summary>
    public virtual BookedSession NextSession => Sessions.Where(s => !s.Started).OrderBy(s => s.StartTime)
        .FirstOrDefault();

    public virtual int NumberOfSessionBooked => Sessions.Count;

    /// <summary>
    /// Counts the sessions whose Started flag is false.
    /// </summary>
    public virtual int NumberOfSessionRemaining => Sessions.Count(s => !s.Started);
}

public class BookedSession : IEntity
{
    #region IEntity Members

    public virtual int Id { get; set; }

    #endregion

    public virtual DateTime StartTime { get; set; }

    public virtual SessionDuration Duration { get; set; }

    public virtual bool Started { get; set; }
}
