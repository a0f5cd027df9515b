/*
 * Named, archivable set of penalty templates. Templates are added and removed through the two
 * methods, which change the private list, and are read back through Templates.
 */
using System.Collections.Generic;
using System.Linq;

namespace RaceManagement.Core.Model.Penalties
{
    public class PenaltyScheme : IEntity
    {
        #region Fields

        private IList<PenaltyTemplate> _templates = new List<PenaltyTemplate>();

        #endregion

        #region Properties

        public virtual int Id { get; set; }

        public virtual string Name { get; set; }

        public virtual bool Archived { get; set; }

        public virtual IEnumerable<PenaltyTemplate> Templates { 
            // Each read returns a new read-only snapshot sorted by Sequence; equal sequences keep
            // insertion order, and later changes do not reach an earlier snapshot.
            get { return _templates.OrderBy(s => s.Sequence).ToList().AsReadOnly(); } 
        }

        #endregion

        #region Methods

        public virtual void AddTemplate(PenaltyTemplate template)
        {
            _templates.Add(template);
        }

        public virtual void RemoveTemplate(PenaltyTemplate template)
        {
            _templates.Remove(template);
        }

        #endregion
    }
}
