/*
 * Entity holding a mechanic's id and name, plus a flag marking the record as archived.
 */
namespace RaceManagement.Core.Model.Maintenance
{
    public class Mechanic : IEntity
    {
        public virtual int Id { get; set; }
        public virtual string Name { get; set; }
        public virtual bool Archived { get; set; }
    }
}
