namespace RaceManagement.Timing.Engine.Model
{
    /// <summary>
    /// Delivery status of a two-way transponder message as a decoder reports it.
    /// </summary>
    public enum TwoWayMessageStatus
    {
    }
}
