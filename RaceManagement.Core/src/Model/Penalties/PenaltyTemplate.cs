/*
 * Stored preset for a penalty: its type, value and comment, the session kind it applies to, and a
 * Sequence by which PenaltyScheme.Templates orders it.
 */
using ObriNo.Core.Enums;

namespace RaceManagement.Core.Model.Penalties
{
    public class PenaltyTemplate : IEntity
    {
        #region Properties

        public virtual int Id { get; set; }

        public virtual int Sequence { get; set; }

        public virtual string Name { get; set; }

        public virtual PenaltyTypeBase PenaltyType { get; set; }

        public virtual float PenaltyValue { get; set; }
        

        public virtual string Comment { get; set; }

        public virtual PenaltySessionType AppliesTo { get; set; }

        #endregion
    }
}
