/*
 * Defines a service item by code and description, with an interval measured in the units of
 * IntervalType; every property is virtual, so a derived type can override it.
 */
namespace ObriNoService.Contracts.Dto.Maintenance
{
    public class ServiceItemInfo
    {
        public virtual int ServiceItemId { get; set; }

        public virtual string Code { get; set; }

        public virtual string Description { get; set; }

        public virtual ServiceIntervalTypeInfo IntervalType { get; set; }

        public virtual int Interval { get; set; }
    }
}
