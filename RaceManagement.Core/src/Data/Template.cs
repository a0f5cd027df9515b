/*
 * Holds a race heat layout for data-contract serialization: three counts, a per-driver race count
 * and nested integer lists for the heats.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RaceManagement.Core.Data
{
    /// <summary>
    /// Short DataMember names fix the serialized keys as e, k, rr, nr and gs, so renaming a
    /// property leaves the stored format unchanged.
    /// </summary>
    [DataContract]
    public class Template
    {
        [DataMember(Name = "e")]
        public int NumberOfCompetitors { get; set; }

        [DataMember(Name = "k")]
        public int MaxPerRace { get; set; }

        [DataMember(Name = "rr")]
        public int NumberOfRacesPerDriver { get; set; }

        [DataMember(Name = "nr")]
        public int NumberOfActualRaces { get; set; }

        [DataMember(Name = "gs")]
        public List<List<int>> Heats { get; set; }
    }
}
