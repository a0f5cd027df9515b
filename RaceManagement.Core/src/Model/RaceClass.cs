using System.Linq;
using Newtonsoft.Json;
using ObriNo.Core.Model;
using RaceManagement.Core.Model.Penalties;

namespace RaceManagement.Core.Model
{
    /// <summary>
    /// A class competitors race in. Persisted entity: members are virtual so NHibernate can build
    /// lazy-loading proxies.
    /// </summary>
    public class RaceClass : IEntity
    {
        /// <summary>
        /// The sub-classes as stored: a JSON array of code and colours, mapped as a plain string
        /// column by RaceClassOverride.
        /// </summary>
        private string _subClasses;

        public virtual int Id { get; set; }
        public virtual string Code { get; set; }
        public virtual string Name { get; set; }
        public virtual bool AllowPersonalTx { get; set; }
        public virtual bool AllowSubClassRecords { get; set; }
        public virtual bool Archived { get; set; }
        public virtual bool IsChampionshipClass { get; set; }
        public virtual bool IsMsaClass { get; set; }
        public virtual bool? IsOwnerDriver { get; set; }
        public virtual TimeStamp.Precision TimingPrecision { get; set; }
        public virtual PenaltyScheme PenaltyScheme { get; set; }
        public virtual string NumberBgColour { get; set; }
        public virtual string NumberFgColour { get; set; }
        public virtual string NoviceNumberBgColour { get; set; }
        public virtual string NoviceNumberFgColour { get; set; }

        /// <summary>
        /// Read and written through _subClasses; a blank column gives no sub-classes.
        /// </summary>
        public virtual SubClass[] SubClasses
        {
            get => string.IsNullOrWhiteSpace(_subClasses) ? new SubClass[0] : JsonConvert.DeserializeObject<SubClass[]>(_subClasses);
            set => _subClasses = value == null || !value.Any() ? null : JsonConvert.SerializeObject(value);
        }
    }
}
