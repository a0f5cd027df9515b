namespace RaceManagement.Core.Model
{
    /// <summary>
    /// Marks a persisted type: AutomappingConfiguration maps every concrete class implementing it.
    /// Ids differ in type between entities, so the interface itself declares no members.
    /// </summary>
    public interface IEntity
    {
    }
}
