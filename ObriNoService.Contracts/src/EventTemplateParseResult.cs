/*
 * Plain data contracts for an event template: a parse result that carries template arguments plus
 * identifying fields and flags, and a tree of argument types for competitor groups, grid settings,
 * sessions, grids, merges and merge tiebreaks. None of the types has behaviour beyond constructors
 * and auto-properties. Most optional settings are nullable, so a value that was never supplied can
 * be told apart from an explicit false or zero. Members typed dynamic accept values of any shape,
 * and their member access is only bound at runtime.
 */
using ObriNo.Core.Enums;
using ObriNoService.Contracts.Dto.Template;
using System;

namespace ObriNoService.Contracts
{
    /// <summary>
    /// Holds the template's id, name and three flags next to its arguments. These flags are
    /// non-nullable bool, so an absent value reads as false, unlike the nullable flags on the
    /// argument type.
    /// </summary>
    public class EventTemplateParseResult
    {
        /// <summary>
        /// Default constructor for deserialisation
        /// </summary>
        public EventTemplateParseResult()
            : this(new Dto.Template.EventTemplateArgs())
        {

        }

        /// <summary>
        /// Stores the given args unchecked, so passing null leaves TemplateArgs null. The
        /// parameterless constructor chains here with a fresh instance, so a default-constructed
        /// result always starts with args.
        /// </summary>
        public EventTemplateParseResult(Dto.Template.EventTemplateArgs args)
        {
            TemplateArgs = args;
        }

        /// <summary>
        /// Get-only and set only by the constructors. Its type is the Dto.Template class named in
        /// full, not the EventTemplateArgs declared further down in this namespace.
        /// </summary>
        public Dto.Template.EventTemplateArgs TemplateArgs { get; }
        public int TemplateId { get; set; }
        public string TemplateName { get; set; }
        public bool ImportDrivers { get; set; }
        public bool IsChampEvent { get; set; }
        public bool CreateKarts { get; set; }
    }

    /// <summary>
    /// Nullable members can stay unset. NumberOfDrivers, Publish, ShowGridWizard and NumberOfGroups
    /// are not nullable and default to 0 or false when absent.
    /// </summary>
    public class EventTemplateArgs
    {
        public bool? ImportDrivers { get; set; }
        public bool? ChampEvent { get; set; }
        public bool? CreateKarts { get; set; }

        public string EventName { get; set; }
        public int? PromoterId { get; set; }
        public int? ClassId { get; set; }
        /// <summary>
        /// Typed dynamic so any value shape binds. Reading a member that the runtime value lacks
        /// throws a RuntimeBinderException at that point instead of failing at compile time.
        /// </summary>
        public dynamic ClassIds { get; set; }
        public dynamic ChampionshipIds { get; set; }
        public int? TrackId { get; set; }
        public KartAssignmentType? KartAssignment { get; set; }
        public bool? UseSameKart { get; set; }
        public NumberDisplayMode? NumberDisplayMode { get; set; }
        public bool? UseTxMap { get; set; }
        public bool? AllocateKartNumbers { get; set; }
        public int NumberOfDrivers { get; set; }
        public string CompetitorPrefix { get; set; }
        public bool Publish { get; set; }
        public string ResultCodePrefix { get; set; }
        public bool ShowGridWizard { get; set; }
        public bool? Interleave { get; set; }
        /// <summary>
        /// Arrays are null until assigned, so callers must handle null as well as empty.
        /// </summary>
        public EventTemplateCompetitorGroup[] CompetitorGroups { get; set; }
        public CompetitorGroupAssignment? GroupAssignment { get; set; }
        public dynamic GridSettings { get; set; }
        public EventTemplateSessions[] Sessions { get; set; }
        public EventTemplateMerges[] Merges { get; set; }
        public int NumberOfGroups { get; set; }
        public bool? Practice { get; set; }
    }

    public class EventTemplateCompetitorGroup
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public int? MinCompetitorThreshold { get; set; }
    }

    /// <summary>
    /// Every member is non-nullable, so a missing count reads as 0 and a missing flag as false.
    /// </summary>
    public class EventTemplateGridSettings
    {
        public string GroupName { get; set; }
        public int HeatsPerDriver { get; set; }
        public int MaxOnGrid { get; set; }
        public bool KeepGroupsTogether { get; set; }
    }

    /// <summary>
    /// Sequence and AutoQualifiers are double? and can hold fractional values. Duration is kept as
    /// an unparsed string.
    /// </summary>
    public class EventTemplateSessions
    {
        public string Name { get; set; }
        public int Type { get; set; }
        public string Duration { get; set; }
        public int? Results { get; set; }
        public int? Grids { get; set; }
        public int? CompetitorResults { get; set; }
        public bool? SplitPointsByClass { get; set; }
        public bool? SplitGridPointsByClass { get; set; }
        public bool? SeparateResultsByClass { get; set; }
        public double? Sequence { get; set; }
        public string Repecharge { get; set; }
        public int? Promote { get; set; }
        public double? AutoQualifiers { get; set; }
        public int? Skip { get; set; }
        public string Key { get; set; }
        public string Group { get; set; }
        public dynamic PointsSchemeId { get; set; }
        public dynamic ChampPointsId { get; set; }
        /// <summary>
        /// Nullable enum, so null means no championship session type was given.
        /// </summary>
        public ChampionshipSessionType? ChampSessionTypeId { get; set; }
        /// <summary>
        /// Nested grid definition, null when the session carries none.
        /// </summary>
        public EventTemplateSessionGrid Grid { get; set; }
        public bool? AllCompetitors { get; set; }
        public bool? AutoAssignTx { get; set; }

        public string CompetitorGroupCode { get; set; }
        public int? CompetitorGroupIndex { get; set; }
        
        public int? MinGroups { get; set; }
        public int? HeatGridNumber { get; set; }
        public int? Offset { get; set; }
        public int? DayOffset { get; set; }

        public string SyncGrid { get; set; }
        public string SyncKarts { get; set; }
        public int? TrackId { get; set; }
        public int? MinCompetitorsThreshold { get; set; }
        public bool? HideUnknownTxp { get; set; }

        public int? NumberOfLapsToCountForAverageLapTime { get; set; }
        /// <summary>
        /// Three ordered tiebreak slots holding int ids, where null leaves a slot unset.
        /// </summary>
        public int? ResultTiebreak1 { get; set; }
        public int? ResultTiebreak2 { get; set; }
        public int? ResultTiebreak3 { get; set; }
    }


    /// <summary>
    /// SplitGridByClass is the only non-nullable member here, so it reads false when absent.
    /// GroupName and MergeGroups are dynamic.
    /// </summary>
    public class EventTemplateSessionGrid
    {
        public int? Type { get; set; }
        public int? Tiebreak { get; set; }
        public bool SplitGridByClass { get; set; }
        public dynamic GroupName { get; set; }
        public bool? Reverse { get; set; }
        public int? ReverseTop { get; set; }
        public int? SelectNthDrivers { get; set; }
        public int? SelectNthOffset { get; set; }
        public dynamic MergeGroups { get; set; }
        public int? GridOption { get; set; }
        public bool? ReverseDnf { get; set; }
        public bool? ReverseDns { get; set; }
        public bool? ReverseDsq { get; set; }

    }

    /// <summary>
    /// MergeOn, Option and BreakdownOption are non-nullable enums, so an absent value becomes the
    /// enum's zero value. DefaultBestLaptimeOption is nullable.
    /// </summary>
    public class EventTemplateMerges
    {
        public string Name { get; set; }
        public MergeGrouping MergeOn { get; set; }
        public MergeOptions Option { get; set; }
        public int Type { get; set; }
        public int ScoresToCount { get; set; }
        public bool SplitBySubClass { get; set; }
        public bool SplitByClass { get; set; }
        public int? NumberOfGroups { get; set; }
        public int? Tiebreak { get; set; }
        /// <summary>
        /// Sits alongside the single nullable Tiebreak. Each array entry pairs an id with an
        /// ApplyTo target.
        /// </summary>
        public EventTemplateMergeTiebreak[] Tiebreaks { get; set; }
        public string[] Group { get; set; }
        public int? PointsSchemeId { get; set; }
        public dynamic ChampPointsId { get; set; }
        public string ChampTypeCode { get; set; }
        public MergeBreakdownOption BreakdownOption { get; set; }
        public bool PublishLeaderboard { get; set; }
        public bool PlaceNonStartersAtBack { get; set; }
        public GridOption? DefaultBestLaptimeOption { get; set; }
    }

    /// <summary>
    /// Links a tiebreak id to the MergeTiebreakApplication it applies to. Both members are
    /// non-nullable and default to 0.
    /// </summary>
    public class EventTemplateMergeTiebreak
    {
        public int TiebreakId { get; set; }
        public MergeTiebreakApplication ApplyTo { get; set; }
    }

}
