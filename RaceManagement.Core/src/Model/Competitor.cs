/*
 * Holds one championship entry as NHibernate-mapped properties: its identity, class, external ids
 * and results display settings. ToString shows the entry as its number followed by its name.
 */
using System;
using RaceManagement.Core.Model.Championships;

namespace RaceManagement.Core.Model
{
    /// <summary>
    /// A driver or kart entered in a championship. Persisted entity: members are virtual so
    /// NHibernate can build lazy-loading proxies.
    /// </summary>
    public class Competitor : IEntity
    {
        public virtual int Id { get; set; }
        public virtual string Name { get; set; }
        public virtual string Number { get; set; }
        public virtual RaceClass RaceClass { get; set; }
        public virtual string SubClass { get; set; }
        public virtual Championship Championship { get; set; }
        public virtual string CountryCode { get; set; }
        public virtual string ExternalId { get; set; }
        public virtual string ThirdPartyId { get; set; }
        public virtual string GlobalPrivenexId { get; set; }
        public virtual bool? IsKart { get; set; }
        public virtual bool IsNovice { get; set; }
        public virtual string LicenseNumber { get; set; }
        public virtual int PersonalTransponder { get; set; }
        public virtual string Picture { get; set; }
        public virtual bool WasImported { get; set; }
        public virtual DateTime? MembershipStartDate { get; set; }
        public virtual string ResultsNickname { get; set; }
        public virtual bool HideOnResults { get; set; }

        public override string ToString()
        {
            // For Number "12" and Name "Red Kart" this gives "12 Red Kart". A null number or name
            // becomes empty text, which leaves a stray space.
            return $"{Number} {Name}";
        }
    }
}
