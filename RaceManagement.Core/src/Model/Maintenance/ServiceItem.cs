namespace RaceManagement.Core.Model.Maintenance
{
    /// <summary>
    /// Represents an item that can be serviced on a kart E.g. oil
    /// </summary>
    public class ServiceItem : IEntity
    {
        /// <summary>
        /// id of the service item
        /// </summary>
        public virtual int Id { get; set; }

        /// <summary>
        /// Code used to reference the service item e.g. OIL
        /// </summary>
        public virtual string Code { get; set; }

        /// <summary>
        /// Description of the service item E.g. Oil
        /// </summary>
        public virtual string Description { get; set; }

        /// <summary>
        /// how service interval is defined for the item
        /// </summary>
        public virtual ServiceIntervalType ServiceIntervalType { get; set; }

        /// <summary>
        /// the amount of the define service interval that must be breached before the service should take place on the kart
        /// </summary>
        public virtual int ServiceInterval { get; set; }
    }
}
