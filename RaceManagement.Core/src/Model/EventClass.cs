/*
 * Entity linking a race class to a championship, with overridable virtual members.
 */
using RaceManagement.Core.Model.Championships;

namespace RaceManagement.Core.Model
{
    public class EventClass : IEntity
    {
        public virtual int Id { get; set; }
        public virtual RaceClass RaceClass { get; set; }
        public virtual Championship Championship { get; set; }
    }
}
