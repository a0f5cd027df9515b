/*
 * Converts championship domain objects into transfer objects for the service contract.
 * ToChampionshipInfo copies the championship's configuration settings. It hands race class,
 * sub-class and bonus-point mapping to other extension methods. ToEventChampionshipInfo builds a
 * smaller per-event view. Its race class, sub-classes and number plate colours come from one
 * competitor group chosen from those passed in. Bonus points go through ToBonusPointsInfos, which
 * calls ToBonusPointsInfo for each entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ObriNoService.Contracts.Dto;

using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Championships;

namespace ObriNoService.Extensions
{
    public static class ChampionshipExtensions
    {
        /// <summary>
        /// Maps Championship to DTO
        /// </summary>
        /// <param name="c"></param>
        /// <returns></returns>
        public static ChampionshipInfo ToChampionshipInfo(this Championship c, bool isKartClass, bool useTransponderMap)
        {
            // Race class and sub-classes are mapped with a null group here, while the event view
            // passes a chosen group. The transponder-map flag goes to both mappings.
            var info = new ChampionshipInfo
                       {
                           ChampionshipId = c.Id,
                           ChampionshipName = c.Name,
                           RaceClass = c.RaceClass.ToRaceClassInfo(null, isKartClass, useTransponderMap),
                           RaceClassCode = c.RaceClass.Code,
                           SubClasses = c.RaceClass.SubClasses.ToSubClassInfos(c.RaceClass, null, useTransponderMap),
                           MembersOnly = c.MembersOnly, 
                           HeatsPerRound = c.HeatsPerRound,
                           PreFinalsPerRound = c.PreFinalsPerRound,
                           MustCountNonMemberRounds = c.MustCountNonMemberRounds ,
                           CombineRoundScores = c.CombineRoundScores,
                           NumberOfRounds = c.NumberOfRounds,
                           DropScoresFromRound = c.DropScoresFromRound,
                           MinEntry = c.MinEntry,
                           AbandonedRounds = c.AbandonedRounds,
                           MandatoryRounds = c.MandatoryRounds,
                           CanDropZeroScores = c.CanDropZeroScores,
                           MaximumZeroOrMissingScoresToCount = c.MaximumZeroOrMissingScoresToCount,
                           FinalsPerRound = c.FinalsPerRound,
                           DropScoreOption = c.DropScoreOption,
                           FinalsToDrop = c.FinalsToDrop,
                           HeatsToDrop = c.HeatsToDrop,
                           PreFinalsToDrop = c.PreFinalsToDrop,
                           MustCountExclusions = c.MustCountExclusions,
                           Archived = c.Archived,
                           SplitBySubClass = c.SplitBySubClass,
                           ChampionshipCode = c.ChampionshipCode,
                           SeparateNovices = c.SeparateNovices,
                           PenaltyThreshold = c.PenaltyThreshold,
                           RoundsToDrop = c.RoundsToDrop,
                           MustCountRounds = c.MustCountRounds,
                           LowHighPoints = c.LowHigh,
                           AutoUpload = c.AutoUpload,
                           ShowDriverNumber = c.ShowDriverNumber,
                       };

            // A null BonusPoints collection is swapped for an empty sequence, so the result is an
            // array, possibly empty. ToBonusPointsInfos also accepts null on its own.
            info.BonusPoints = (c.BonusPoints ?? Enumerable.Empty<ChampionshipBonusPoints>()).ToBonusPointsInfos();
            // The competitor count is taken by enumerating the championship's Competitors
            // collection.
            info.NumberOfCompetitors = c.Competitors.Count();

            return info;

        }

        /// <summary>
        /// A null sequence gives an empty array rather than an exception, so callers can pass a
        /// collection that may be missing. Input order is kept in the array.
        /// </summary>
        public static ChampBonusPointsInfo[] ToBonusPointsInfos(this IEnumerable<ChampionshipBonusPoints> bonusPoints)
        {
            if (bonusPoints != null)
                return bonusPoints.Select(x => x.ToBonusPointsInfo()).ToArray();
            return new ChampBonusPointsInfo[0];
        }

        /// <summary>
        /// Only the round number and the points of a single bonus award are copied.
        /// </summary>
        public static ChampBonusPointsInfo ToBonusPointsInfo(this ChampionshipBonusPoints bp)
        {
            return new ChampBonusPointsInfo
                   {
                       RoundNumber = bp.RoundNumber, 
                       Points = bp.Points,
                   };
        }

        /// <summary>
        /// Builds the event-level view of a championship. Race class, sub-classes and the derived
        /// plate colours are resolved against one chosen group, while Groups lists every group
        /// passed in.
        /// </summary>
        public static EventChampionshipInfo ToEventChampionshipInfo(this Championship c, IEnumerable<CompetitorGroup> groups, Event evt, bool isKartClass, bool useTransponderMap)
        {
            // Ordering by IsDefault descending puts true before false, so the default group is
            // chosen when there is one. With groups A (false) and B (true), B is picked.
            // OrderByDescending is stable, so with several defaults or none the first in the given
            // order wins.
            var group = groups.OrderByDescending(g => g.IsDefault).FirstOrDefault();
            if (group == null)
            {
                // With no groups at all, a new group carrying the championship's race class is
                // used so the race class mapping and colour lookups below have a group to read. It
                // is not added to groups, so Groups in the result is empty.
                group = new CompetitorGroup();
                group.RaceClass = c.RaceClass;
            }

            // The plate colours pass an empty string to the chosen group, and the novice pair adds
            // true as an extra argument. HasBonusPoints is true when the championship has at least
            // one bonus point entry.
            return new EventChampionshipInfo
                   {
                       ChampionshipId = c.Id,
                       ChampionshipName = c.Name,

                       RaceClass = c.RaceClass.ToRaceClassInfo(group, isKartClass, useTransponderMap),
                       SubClasses = c.RaceClass.SubClasses.ToSubClassInfos(c.RaceClass, group, useTransponderMap),
                       MembersOnly = c.MembersOnly,
                       IsVisible = c.ShowInList,
                       Groups = groups.Select(g => g.ToCompetitorGroupInfo(evt, isKartClass)).ToArray(),
                       DerrivedNumberBgColour = group.GetNumberPlateColour(string.Empty),
                       DerrivedNumberFgColour = group.GetNumberPlateTextColour(string.Empty),

                       DerrivedNoviceNumberBgColour = group.GetNumberPlateColour(string.Empty, true),
                       DerrivedNoviceNumberFgColour = group.GetNumberPlateTextColour(string.Empty, true),
                       HasBonusPoints = c.BonusPoints.Any(),
                   };
        }
    }
}
