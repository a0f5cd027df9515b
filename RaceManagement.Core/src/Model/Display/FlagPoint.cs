namespace RaceManagement.Core.Model.Display
{
    /// <summary>
    /// A marshal post on a track that can show flags, with the safety light that signals there.
    /// Persisted entity: members are virtual so NHibernate can build lazy-loading proxies.
    /// </summary>
    public class FlagPoint : IEntity
    {
        public virtual int Id { get; set; }
        public virtual string Name { get; set; }
        public virtual string Code { get; set; }
        public virtual string SafetyLightId { get; set; }
    }
}
