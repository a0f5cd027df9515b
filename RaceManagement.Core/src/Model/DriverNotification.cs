/*
 * Persistable notifications for drivers in a Session, sharing a type, priority, message, request
 * time, optional display window and a cancel flag. The three concrete subclasses differ only in
 * whom they address: no one in particular, a competitor number given as text, or a RaceCompetitor
 * with seen-time and passing tracking.
 */
using System;
using ObriNo.Core.Enums;

namespace RaceManagement.Core.Model;

public abstract class DriverNotification : IEntity
{
    #region IEntity Members

    public virtual int Id { get; set; }

    #endregion

    public virtual DriverNotificationType NotificationType { get; set; }
    public virtual int Priority { get; set; }
    public virtual Session Session { get; set; }
    public virtual DateTime RequestedTime { get; set; }
    public virtual DateTime? DisplayStartTime { get; set; }
    public virtual DateTime? DisplayEndTime { get; set; }
    public virtual string NotificationMessage { get; set; }
    /// <summary>
    /// Nullable, so it has a third state besides true and false.
    /// </summary>
    public virtual bool? IsCancelled { get; set; }
    public virtual bool IsAutomatic { get; set; }
}

public class GeneralDriverNotification : DriverNotification
{
}

public class UnspecificDriverNotification : DriverNotification
{
    /// <summary>
    /// The number is stored as plain text, with no link to a RaceCompetitor entity.
    /// </summary>
    public virtual string CompetitorNumber { get; set; }
}

public class SpecificDriverNotification : DriverNotification
{
    public virtual RaceCompetitor RaceCompetitor { get; set; }
    public virtual DateTime? SeenTime { get; set; }
    /// <summary>
    /// Set together with SeenTime when the targeted competitor is recorded as having seen the
    /// notification.
    /// </summary>
    public virtual Passing SeenPassing { get; set; }
    public virtual bool ShowColours { get; set; }
}
