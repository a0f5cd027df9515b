namespace RaceManagement.Core.Model.Maintenance
{
    /// <summary>
    /// Represents a component that can be replaced on a kart E.g. chain
    /// </summary>
    public class KartComponent : IEntity
    {
        /// <summary>
        /// id of the kart component
        /// </summary>
        public virtual int Id { get; set; }
        
        /// <summary>
        /// Code used to reference the component e.g. chn
        /// </summary>
        public virtual string Code { get; set; }
        
        /// <summary>
        /// Description of the component e.g. Chain
        /// </summary>
        public virtual string Description { get; set; }
    }
}
