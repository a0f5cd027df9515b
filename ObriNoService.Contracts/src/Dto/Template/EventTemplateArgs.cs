/*
 * Input for creating an event from a template: names, classes, championships, track and promoter,
 * kart handling, start time and date, competitor groups, sessions, merges and per-group grid
 * generation options.
 */
using System;
using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Dto.Template
{
    public class EventTemplateArgs
    {
        public int TemplateId { get; set; }
        public string TemplateName { get; set; }
        public string EventName { get; set; }
        public int[] RaceClassIds { get; set; }
        public int[] ChampionshipIds { get; set; }
        public bool ImportDrivers { get; set; }
        /// <summary>
        /// TrackId and PromoterId are nullable, so an event can be described without either.
        /// </summary>
        public int? TrackId { get; set; }
        public int? PromoterId { get; set; }
        public string GroupName { get; set; }
        public string GroupCode { get; set; }
        public KartAssignmentType KartAssignmentType { get; set; }
        public bool RetainKartAcrossSessions { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EventDate { get; set; }
        public int NumberOfCompetitors { get; set; }
        /// <summary>
        /// Nullable options let a caller leave a choice unset instead of forcing false or the
        /// enum's zero value. This applies to NumberDisplayMode, GroupAssignment, Interleave and
        /// UseTransponderMap.
        /// </summary>
        public NumberDisplayMode? NumberDisplayMode { get; set; }
        /// <summary>
        /// The array members have no constructor default and stay null unless set. These are
        /// CompetitorGroups, Sessions, Merges and GenerateGridsForGroups.
        /// </summary>
        public CompetitorGroupTemplateInfo[] CompetitorGroups { get; set; }
        public CompetitorGroupAssignment? GroupAssignment { get; set; }
        public SessionTemplateInfo[] Sessions { get; set; }
        public MergeTemplateInfo[] Merges { get; set; }
        public GridGenerationOptions[] GenerateGridsForGroups { get; set; }
        public bool ChampEvent { get; set; }
        public bool CreateKarts { get; set; }
        public string CompetitorPrefix { get; set; }
        public int? ChampRound { get; set; }
        public bool? Interleave { get; set; }
        public bool PublishResults { get; set; }
        public bool ShowGridWizard { get; set; }
        public string ResultCodePrefix { get; set; }
        public bool? UseTransponderMap { get; set; }
        public bool AllocateKartNumbers { get; set; }
    }
}
