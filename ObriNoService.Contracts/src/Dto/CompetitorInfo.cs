/*
 * Carries one competitor's entry across championship, event and race. It holds ids at each of
 * those levels, number, name and results display settings, class, sub-class and group,
 * transponders, status and eligibility flags, outside identifiers, kart details and optional run
 * bookings. It has no behaviour, and nothing here ties the separate ids to one another.
 */
using ObriNo.Core.Model;

namespace ObriNoService.Contracts.Dto
{

    public class CompetitorInfo
    {
        public int ChampionshipId { get; set; }
        public int EventId {get; set;}
        public int CompetitorId  {get; set;}
        public int EventCompetitorId {get; set;}
        public bool IsRacing {get; set;}
        public string Number {get; set;}
        public string Name  {get; set;}
        public bool HideOnResults { get; set; }
        public string ResultsNickname { get; set; }
        public int  RaceClassId  {get; set;}
        public string ClassCode    {get; set;}
        public string ClassName    {get; set;}
        public string SubClass {get; set;}
        /// <summary>
        /// Transponders are plain ints here; extra ones travel separately in
        /// AdditionalTransponders.
        /// </summary>
        public int PersonalTransponder    {get; set;}
        public int HireTransponder    {get; set;}
        public int  GroupId {get; set;}
        public string GroupName {get; set;}
        public string GroupCode {get; set;}
        public bool IsNovice {get; set;}
        public bool IsLateEntry {get;set;}
        /// <summary>
        /// Nullable, so an entry can have no registration order.
        /// </summary>
        public short? RegistrationOrder {get; set;}
        public bool IsMember {get; set;}
        public string Info {get;set;}
        public bool IsInRace { get; set; }
        public string RacePos { get;set;}
        public int RaceCompetitorId {get;set;}
        public string ExternalId {get; set;}
        public bool WasImported {get; set;}
        public string GlobalPrivenexId {get; set;}
        public string ThirdPartyId {get; set;}
        public string Chassis { get; set; }
        public string Engine { get; set; }
        public string TeamName { get; set; }
        public string[] TeamDrivers { get; set; }
        public bool NoChampPoints { get; set; }
        public string LicenseNumber {get; set;}
        public bool IsKartCompetitor { get; set; }
        public bool IneligibleForChampPoints { get; set; }
        public bool IneligibleForHeatPoints { get;set; }
        public bool EligableForBonusPoints { get; set; }
        public string CountryCode { get; set; }
        public System.DateTime? MembershipStartDate { get; set; }
        /// <summary>
        /// Runs and AdditionalTransponders are arrays that stay null unless filled.
        /// </summary>
        public CompetitorRunInfo[] Runs { get; set; }
        
        public AdditionalTransponderInfo[] AdditionalTransponders { get; set; }
    }
}
