namespace RaceManagement.Timing.Engine.Model
{
    /// <summary>
    /// State of arrive-and-drive timing, published by the engine whenever it changes.
    /// RunningSessions is the name the service reads for the Running state the engine sets.
    /// </summary>
    public enum ArriveAndDriveState
    {
        Disabled,
        NotStarted,
        Active,
        Started,
        Running,
        Stopped,
        RunningSessions = Running,
    }
}
