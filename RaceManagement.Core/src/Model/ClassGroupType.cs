namespace RaceManagement.Core.Model
{
    /// <summary>
    /// How a class group is run.
    /// </summary>
    public enum ClassGroupType
    {
        None
    }
}
