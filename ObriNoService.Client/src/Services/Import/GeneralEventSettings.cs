/*
 * Holds the settings for an event import as a mutable property bag with no behaviour of its own:
 * identifiers, name, per-class settings, lists of tracks, classes, championships and competitor
 * groups, and flags that show or hide panels and fields.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using ObriNo.Core.Enums;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Dto.Import;
using ObriNoService.Contracts.Dto.Template;

namespace ObriNoService.Client.Services.Import
{
    public class GeneralEventSettings
    {
        public int TemplateId { get; set; }
        /// <summary>
        /// Nullable, so null can mean that no import identifier was set.
        /// </summary>
        public Guid? ImportId { get; set; }
        public int PromoterId { get; set; }
        public string EventName { get; set; }
        /// <summary>
        /// Has no initializer, so this and the other array properties start as null rather than
        /// empty, and readers must handle null.
        /// </summary>
        public ClassSetting[] ClassSettings { get; set; }
        public int TrackId { get; set; }
        /// <summary>
        /// Nullable, so a missing round number is distinct from round zero.
        /// </summary>
        public int? ChampRoundNumber { get; set; }
        public int NumberOfCompetitors { get; set; }
        /// <summary>
        /// Every bool property defaults to false until it is assigned.
        /// </summary>
        public bool ShowRaceClassesPanel { get; set; }
        public bool ShowChampsPanel { get; set; }
        public TrackInfo[] Tracks { get; set; }
        public RaceClassInfo[] Classes { get; set; }
        public ChampionshipInfo[] Championships { get; set; }
        public bool IsChampEvent { get; set; }
        public EventTemplateArgs Template { get; set; }
        /// <summary>
        /// Holds the enum's zero value until it is assigned.
        /// </summary>
        public KartAssignmentType DefaultKartAssignmentType  { get; set; }
        public bool ShowNumberOfCompetitorsPanel { get; set; }
        public bool ImportDrivers { get; set; }
        public bool ShowSubClass { get; set; }
        public bool ShowGroup { get; set; }
        public bool ShowChamp { get; set; }
        public bool ShowTracksPanel { get; set; }
        public bool ShowName { get; set; }
        public bool ShowCompetitorGroups { get; set; }
        public CompetitorGroupTemplateInfo[] CompetitorGroups { get; set; }
        public ImportEventDetailsInfo Booking { get; set; }
    }
}
