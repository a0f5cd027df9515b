/*
 * Carries one championship's configuration as a plain property bag with no behaviour of its own.
 * It holds identity and naming, the race class and its sub-classes, membership and listing flags,
 * the round layout and per-round session layout, drop-score and must-count rules, and bonus
 * points. Nothing here checks that the counts, drop settings and round arrays agree with one
 * another, so keeping them consistent is up to the code that fills and reads them.
 */
using System;
using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Dto
{
    public class ChampionshipInfo
    {
        public int ChampionshipId {get; set;}
        public string ChampionshipName {get; set;}
        /// <summary>
        /// The class appears both as a full RaceClassInfo and as a separate code string; nothing
        /// here keeps the two in step.
        /// </summary>
        public RaceClassInfo RaceClass {get; set;}
        public string RaceClassCode {get; set;}
        public SubClassInfo[] SubClasses {get; set;}
        public Boolean MembersOnly {get; set;}
        public string ChampionshipCode {get; set;}
        public int PenaltyThreshold {get; set;}
        public bool CanDropZeroScores {get; set;}
        /// <summary>
        /// Nullable, so the limit can be left unset rather than forced to a number.
        /// </summary>
        public int? MaximumZeroOrMissingScoresToCount {get; set;}
        public MustCountExclusionOption MustCountExclusions {get; set;}
        public bool SplitBySubClass {get; set;}
        public bool SeparateNovices {get; set;}
        public bool ShowInList {get; set;}
        public bool Archived {get; set;}
        public bool CombineRoundScores {get; set;}
        public int NumberOfRounds {get; set;}
        public short HeatsPerRound {get; set;}
        public short PreFinalsPerRound {get; set;}
        public short FinalsPerRound {get; set;}
        public short MinEntry {get; set;}
        public ChampionshipDropScoreOption DropScoreOption {get; set;}
        public short RoundsToDrop {get; set;}
        public short HeatsToDrop {get; set;}
        public short PreFinalsToDrop {get; set;}
        public short FinalsToDrop {get; set;}
        public short DropScoresFromRound {get; set;}
        public int[] MustCountRounds {get; set;}
        public bool? MustCountNonMemberRounds {get; set;}
        public int[] AbandonedRounds {get; set;}
        public int[] MandatoryRounds {get; set;}
        public Boolean LowHighPoints {get; set;}
        public bool AutoUpload {get;set;}
        public bool ShowDriverNumber {get; set;}
        public ChampBonusPointsInfo[] BonusPoints {get; set;}

        public int NumberOfCompetitors {get;set;}
    }
}
