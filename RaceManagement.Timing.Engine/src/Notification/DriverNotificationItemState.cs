namespace RaceManagement.Timing.Engine.Notification
{
    /// <summary>
    /// Where a notification item is in its display lifecycle.
    /// </summary>
    public enum DriverNotificationItemState
    {
        Queued,
        Active,
        Complete,
        Cancelled,
    }
}
