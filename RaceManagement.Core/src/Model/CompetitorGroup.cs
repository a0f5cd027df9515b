using System.Linq;
using Newtonsoft.Json;

namespace RaceManagement.Core.Model
{
    /// <summary>
    /// The competitors of one class within an event, with their number plate colours. Persisted
    /// entity: members are virtual so NHibernate can build lazy-loading proxies.
    /// </summary>
    public class CompetitorGroup : IEntity
    {
        /// <summary>
        /// The sub-class colour overrides as stored: a JSON array, mapped as a plain string column by
        /// CompetitorGroupOverride.
        /// </summary>
        private string _subClassOverrides;

        public virtual int Id { get; set; }
        public virtual string Name { get; set; }
        public virtual string ShortCode { get; set; }
        public virtual RaceClass RaceClass { get; set; }
        public virtual bool IsDefault { get; set; }
        public virtual bool UseTxMap { get; set; }
        public virtual string ExternalClassId { get; set; }
        public virtual int? EventTemplateId { get; set; }
        public virtual string EventTemplateName { get; set; }
        public virtual string NumberBgColourOverride { get; set; }
        public virtual string NumberFgColourOverride { get; set; }
        public virtual string NoviceNumberBgColourOverride { get; set; }
        public virtual string NoviceNumberFgColourOverride { get; set; }

        /// <summary>
        /// Read and written through _subClassOverrides; a blank column gives no overrides.
        /// </summary>
        public virtual SubClass[] SubClassOverrides
        {
            get => string.IsNullOrWhiteSpace(_subClassOverrides) ? new SubClass[0] : JsonConvert.DeserializeObject<SubClass[]>(_subClassOverrides);
            set => _subClassOverrides = value == null || !value.Any() ? null : JsonConvert.SerializeObject(value);
        }

        /// <summary>
        /// The default group of a class: named after the class, with the class code as short code.
        /// </summary>
        public static CompetitorGroup DefaultFor(RaceClass raceClass, bool useTransponderMap)
        {
            return new CompetitorGroup
            {
                Name = raceClass.Name,
                ShortCode = raceClass.Code,
                RaceClass = raceClass,
                IsDefault = true,
                UseTxMap = useTransponderMap && !(raceClass.IsOwnerDriver ?? false)
            };
        }

        /// <summary>
        /// The key a grid template is stored under for this group: the class code, followed by the
        /// short code when it differs.
        /// </summary>
        public virtual string GenerateGridKey()
        {
            var code = RaceClass?.Code ?? string.Empty;
            return string.IsNullOrWhiteSpace(ShortCode) || ShortCode == code ? code : code + "-" + ShortCode;
        }

        /// <summary>
        /// Plate background: a sub-class override of this group, then the group (novice) override, then the
        /// class's sub-class colour, then the class (or novice) colour.
        /// </summary>
        public virtual string GetNumberPlateColour(string subClass, bool isNovice = false)
        {
            var subClassOverride = FindSubClass(SubClassOverrides, subClass)?.NumberBgColour;
            if (!string.IsNullOrWhiteSpace(subClassOverride)) return subClassOverride;
            if (isNovice && !string.IsNullOrWhiteSpace(NoviceNumberBgColourOverride)) return NoviceNumberBgColourOverride;
            if (!string.IsNullOrWhiteSpace(NumberBgColourOverride)) return NumberBgColourOverride;
            var classSubClass = FindSubClass(RaceClass?.SubClasses, subClass)?.NumberBgColour;
            if (!string.IsNullOrWhiteSpace(classSubClass)) return classSubClass;
            return isNovice && !string.IsNullOrWhiteSpace(RaceClass?.NoviceNumberBgColour) ? RaceClass.NoviceNumberBgColour : RaceClass?.NumberBgColour;
        }

        /// <summary>
        /// Plate text colour, looked up in the same order as GetNumberPlateColour.
        /// </summary>
        public virtual string GetNumberPlateTextColour(string subClass, bool isNovice = false)
        {
            var subClassOverride = FindSubClass(SubClassOverrides, subClass)?.NumberFgColour;
            if (!string.IsNullOrWhiteSpace(subClassOverride)) return subClassOverride;
            if (isNovice && !string.IsNullOrWhiteSpace(NoviceNumberFgColourOverride)) return NoviceNumberFgColourOverride;
            if (!string.IsNullOrWhiteSpace(NumberFgColourOverride)) return NumberFgColourOverride;
            var classSubClass = FindSubClass(RaceClass?.SubClasses, subClass)?.NumberFgColour;
            if (!string.IsNullOrWhiteSpace(classSubClass)) return classSubClass;
            return isNovice && !string.IsNullOrWhiteSpace(RaceClass?.NoviceNumberFgColour) ? RaceClass.NoviceNumberFgColour : RaceClass?.NumberFgColour;
        }

        private static SubClass FindSubClass(SubClass[] subClasses, string code)
        {
            return string.IsNullOrWhiteSpace(code) || subClasses == null ? null : subClasses.FirstOrDefault(s => s.Code == code);
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
