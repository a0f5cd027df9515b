/*
 * Copies timing-service records (live results, pre-race session entries and confirmed results)
 * onto view models the caller passes in, filling each in place and returning the same instance.
 * Each mapper sets a status string through MapStatus, which picks one condition in a fixed order.
 * The session-entry mappers also set a warning through SetMessage. Live results leave timing
 * fields without a value until the competitor has been seen, while the session mappers add one to
 * the incoming grid position before storing it.
 */
using System;

using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using ObriNo.UI.CommonViewModels;
using ObriNo.UI.CommonViews.TimingScreens;
using ObriNo.UI.Extensions;
using ObriNo.UI.Infrastructure;
using ObriNoService.Contracts.Dto;

namespace ObriNo.UI.CommonViews
{
    public static class CompetitorResultViewModelExtensions
    {
        /// <summary>
        /// Fills the view model from a live result row and returns it. raceTime is the current race
        /// clock for the overdue test, and precision is passed to every TimeStampViewModel built
        /// here.
        /// </summary>
        public static CompetitorResultViewModel MapCompetitorResult(this ResultCompetitorInfo cr, CompetitorResultViewModel cvm, bool useTxMap, bool hasAssignedCompetitors, TimeStampPrecisionInfo precision, TimeStamp raceTime)
        {
            // An unmapped transponder is reported only while a kart is assigned. Because MapStatus
            // checks in order, a competitor with both low battery and low signal shows
            // "LowBattery".
            cvm.Status = MapStatus(cr.TakenChequeredFlag, cr.IsLowBattery, cr.IsUnmappedTx && !cr.KartUnassigned, cr.LowTxSignal);
            cvm.PositionChanged = cr.PositionChange;
            cvm.FormattedPositionChanged = FormatPositionChanged(cr);

            cvm.Position = cr.Position;
            cvm.GridPosition = cr.GridPosition;
            cvm.IsOnCurrentLap = cr.OnCurrentLap;
            // Either id below 1 marks the row unassigned; for example RaceCompetitorId 0 with
            // EventCompetitorId 12 is still unassigned.
            cvm.IsUnassigned = cr.RaceCompetitorId < 1 || cr.EventCompetitorId < 1;
            // This is true for every kart competitor once the session has assigned competitors; it
            // does not look at KartUnassigned.
            cvm.IsUnassignedKart = cr.IsKartCompetitor && hasAssignedCompetitors;
            cvm.IsKartCompetitor = cr.IsKartCompetitor;
            cvm.KartUnassigned = cr.KartUnassigned;
            cvm.CompetitorNumber = cr.CompetitorNumber;
            cvm.KartNumber = cr.KartNumber;
            cvm.CompetitorName = cr.CompetitorName;
            cvm.TeamDriver = cr.DriverName;
            // CompetitorClass must not be null. Every occurrence of "Unknown" inside the code is
            // replaced, not only a value that is exactly "Unknown".
            cvm.ClassCode = cr.CompetitorClass.Replace("Unknown", "-");
            cvm.RaceClassId = cr.CompetitorClassId;
            cvm.SubClass = cr.CompetitorSubClass;
            cvm.EventCompetitorId = cr.EventCompetitorId;
            cvm.RaceCompetitorId = cr.RaceCompetitorId;
            cvm.TransponderNumber = cr.TransponderNumber;
            // Until the competitor is seen, laps, lap times, gaps, sectors and best lap number
            // hold no value. Average and second- and third-best times are copied whatever Seen is.
            cvm.NumberOfLaps = cr.Seen ? cr.NumberOfLaps : (short?)null;
            cvm.RaceTime = new TimeStampViewModel(cr.Seen ? cr.RaceTime : (TimeStamp?)null, precision);
            cvm.LastLaptime = new TimeStampViewModel(cr.Seen ? cr.LastLaptime : (TimeStamp?)null, precision);
            cvm.BestLaptime = new TimeStampViewModel(cr.Seen ? cr.BestLaptime : (TimeStamp?)null, precision);
            cvm.BestLapNumber = cr.Seen ? cr.BestLapNumber : (short?)null;
            cvm.AverageLapTime = new TimeStampViewModel(cr.AverageLapTime, precision);
            cvm.SecondBestLapTime = new TimeStampViewModel(cr.SecondBestLapTime, precision);
            cvm.ThirdBestLapTime = new TimeStampViewModel(cr.ThirdBestLapTime, precision);
            cvm.Behind = cr.Seen ? cr.Behind : null;
            cvm.Gap = cr.Seen ? cr.Gap : null;
            cvm.Seen = cr.Seen;
            cvm.OverdueThreshold = cr.OverdueThreshold;
            cvm.EstimatedLaptime = cr.EstimatedLaptime;
            // Karts without an assignment and cars in the pit are never overdue. For everyone
            // else, the threshold and the current race clock go to Calculations.IsOverdue.
            cvm.IsOverdue = !cr.KartUnassigned && !cr.InPit && Calculations.IsOverdue(cr.OverdueThreshold, raceTime);
            cvm.OverdueThreshold = cr.OverdueThreshold;
            cvm.EstimatedLaptime = cr.EstimatedLaptime;
            cvm.IsCurrentLapPBestLap = cr.IsCurrentLapPBestLap;
            // The race-best flag is narrowed to the lap just completed: best lap 7 with 7 laps
            // done sets it, while best lap 5 with 7 laps done does not. IsBestLapBestInRace below
            // keeps the unnarrowed flag.
            cvm.IsBestLapInRace = cr.IsBestLapInRace && cr.BestLapNumber == cr.NumberOfLaps;
            cvm.IsCurrentLapNewRecord = cr.IsCurrentLapNewRecord;
            cvm.IsBestLapNewRecord = cr.IsBestLapNewRecord;
            cvm.IsBestLapBestInRace = cr.IsBestLapInRace;
            cvm.StartTimeOffset = cr.StartTimeOffset;
            // If the duration text does not parse, Duration is null rather than a default value.
            cvm.Duration = SessionDuration.TryParse(cr.Duration, out SessionDuration sd) ? sd : null;
            cvm.Sector1Time = new TimeStampViewModel(cr.Seen ? cr.Split1 : (TimeStamp?)null, precision);
            cvm.IsBestSector1 = cr.IsBestSector1;
            cvm.IsPBestSector1 = cr.IsPBestSector1;
            cvm.Sector2Time = new TimeStampViewModel(cr.Seen ? cr.Split2 : (TimeStamp?)null, precision);
            cvm.IsBestSector2 = cr.IsBestSector2;
            cvm.IsPBestSector2 = cr.IsPBestSector2;
            cvm.Sector3Time = new TimeStampViewModel(cr.Seen ? cr.Split3 : (TimeStamp?)null, precision);
            cvm.IsBestSector3 = cr.IsBestSector3;
            cvm.IsPBestSector3 = cr.IsPBestSector3;
            // This replaces the GridPosition set earlier. A class grid position is used as it is,
            // without adding one, and only when it is missing is the overall position plus one
            // used. For example, ClassGridPosition null and GridPosition 4 gives 5.
            cvm.GridPosition = cr.ClassGridPosition ?? cr.GridPosition + 1;
            cvm.GridAlignment = cr.ClassGridAlignment ?? cr.GridAlignment;
            cvm.GridStatus = cr.GridStatus;
            cvm.TakenChequered = cr.TakenChequeredFlag;
            cvm.TyreType = (TyreTypeInfo)cr.TyreType;
            cvm.NumberOfStops = cr.NumberOfStops;
            cvm.NumberBgColour = cr.NumberBgColour;
            cvm.NumberFgColour = cr.NumberFgColour;
            cvm.IsMember = cr.IsMember;
            cvm.GroupCode = cr.GroupCode;
            return cvm;
        }

        /// <summary>
        /// Pit takes precedence over retired, and retired over movement. Gains get an explicit plus
        /// sign and losses keep their minus, so 2 becomes "+2" and -3 becomes "-3". No change gives
        /// an empty string.
        /// </summary>
        private static string FormatPositionChanged(ResultCompetitorInfo cr)
        {
            if (cr.InPit)
            {
                return "PIT";
            }
            else if (cr.HasRetired)
            {
                return "OUT";
            }
            else if (cr.PositionChange != 0)
            {
                return cr.PositionChange > 0 ? "+" + cr.PositionChange.ToString() : cr.PositionChange.ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// Maps a pre-race session entry. The only status it can produce is UnmappedTx, and only in
        /// Club mode, with no transponder map, a missing transponder and an assigned kart. Position
        /// and GridPosition both take the overall grid position plus one, and GridStatus is reset
        /// to None.
        /// </summary>
        public static CompetitorResultViewModel MapCompetitorResult(this SessionCompetitorInfo cr, CompetitorResultViewModel cvm, SystemMode mode, bool useTxMap, bool hasKarts, bool isDuplicateTx, bool isDuplicateNumber)
        {
            cvm.Status = MapStatus(false, false,
                    (mode.HasFlag(SystemMode.Club) && cr.MissingTx && !useTxMap && !cr.KartUnassigned),
                    false);
            cvm.Position = cr.GridPosition + 1;
            cvm.GridPosition = cr.GridPosition + 1;
            cvm.GridAlignment = cr.GridAlignment;
            cvm.GridStatus = GridStatus.None;
            cvm.RaceCompetitorId = cr.RaceCompetitorId;
            cvm.EventCompetitorId = cr.EventCompetitorId;
            cvm.KartNumber = cr.KartNumber;
            cvm.KartUnassigned = cr.KartUnassigned;
            cvm.IsKartCompetitor = cr.IsKart;
            cvm.CompetitorNumber = cr.Number;
            cvm.CompetitorName = cr.Name;
            cvm.TeamDriver = cr.TeamDriver;
            cvm.ClassCode = cr.ClassCode;
            cvm.RaceClassId = cr.RaceClassId;
            cvm.RaceClassId = cr.RaceClassId;
            cvm.SubClass = cr.SubClass;
            // Novice is shown as "N" or an empty string, never null.
            cvm.Novice = cr.IsNovice ? "N" : "";
            cvm.Qualification = cr.Qualification;
            cvm.TyreType = cr.TyreType;
            cvm.TransponderNumber = cr.TransponderNumber;
            cvm.NumberBgColour = cr.NumberBgColour;
            cvm.NumberFgColour = cr.NumberFgColour;
            cvm.IsMember = cr.IsMember;
            cvm.GroupCode = cr.GroupCode;
            cvm.Message = SetMessage(cr.TransponderNumber, cr.Number, useTxMap, hasKarts, cr.MissingTx, isDuplicateTx, isDuplicateNumber);
            return cvm;
        }

        /// <summary>
        /// Returns the first warning that applies, in this order: missing transponder or kart (only
        /// when no transponder map is used), duplicate transponder, then duplicate number. For
        /// example, with missingTx and isDuplicateNumber both true, useTxMap false and hasKarts
        /// false, the result is "WARNING: No Transponder assigned".
        /// </summary>
        private static string SetMessage(int transponderNumber, string competitorNumber, bool useTxMap, bool hasKarts, bool missingTx, bool isDuplicateTx, bool isDuplicateNumber)
        {
            if (missingTx && !useTxMap)
            {
                return "WARNING: No " + (hasKarts ? "Kart" : "Transponder") + " assigned";
            }
            if (isDuplicateTx)
            {
                return $"WARNING: Duplicate transponder ({transponderNumber})";
            }

            if (isDuplicateNumber)
            {
                return "WARNING: Duplicate number (" + competitorNumber + ")";
            }

            return string.Empty;
        }

        /// <summary>
        /// Unlike the view-model mapper above, Position takes the overall grid position plus one
        /// while GridPosition takes the class grid position plus one. Here IsUnassigned checks only
        /// RaceCompetitorId.
        /// </summary>
        public static SessionCompetitorModel MapSessionCompetitorModel(this SessionCompetitorInfo cr, SessionCompetitorModel cvm, SystemMode mode, bool useTxMap, bool hasKarts, bool isDuplicateTx, bool isDuplicateNumber)
        {
            cvm.Status = MapStatus(false, false,
                    (mode.HasFlag(SystemMode.Club) && cr.MissingTx && !useTxMap && !cr.KartUnassigned),
                    false);
            cvm.Position = cr.GridPosition + 1;
            cvm.GridPosition = cr.ClassGridPosition + 1;
            cvm.GridAlignment = cr.GridAlignment;
            cvm.RaceCompetitorId = cr.RaceCompetitorId;
            cvm.EventCompetitorId = cr.EventCompetitorId;
            cvm.IsUnassigned = cr.RaceCompetitorId < 1;
            cvm.CompetitorNumber = cr.Number;
            cvm.CompetitorName = cr.Name;
            cvm.ClassCode = cr.ClassCode;
            cvm.SubClass = cr.SubClass;
            cvm.Novice = cr.IsNovice ? "N" : "";
            cvm.Qualification = cr.Qualification;
            // The temporary transponder is shown only when an id is negative and TempTransponder
            // is above zero; a null TempTransponder fails the pattern. Ids of 0 count as
            // unassigned but keep the stored transponder. For example, RaceCompetitorId -1 with
            // TempTransponder 1234 shows 1234.
            cvm.TransponderNumber = (cr.RaceCompetitorId < 0 || cr.EventCompetitorId < 0) && cr.TempTransponder is > 0 ? (int)cr.TempTransponder : cr.TransponderNumber;
            cvm.KartNumber = cr.KartNumber;
            cvm.IsKartCompetitor = cr.IsKart;
            cvm.TyreType = cr.TyreType;
            cvm.NumberBgColour = cr.NumberBgColour;
            cvm.NumberFgColour = cr.NumberFgColour;
            cvm.Message = SetMessage(cr.TransponderNumber, cr.Number, useTxMap, hasKarts, cr.MissingTx, isDuplicateTx, isDuplicateNumber);
            return cvm;
        }

        /// <summary>
        /// Builds a grid row with the same position and transponder rules as
        /// MapSessionCompetitorModel. It adds team driver, qualification breakdown, kart assignment
        /// and group code, and IsUnassigned tests both ids.
        /// </summary>
        public static GridCompetitorViewModel MapGridCompetitor(this SessionCompetitorInfo cr, GridCompetitorViewModel cvm, SystemMode mode, bool useTxMap, bool hasKarts, bool isDuplicateTx, bool isDuplicateNumber)
        {
            cvm.Status = MapStatus(false, false,
                    (mode.HasFlag(SystemMode.Club) && cr.MissingTx && !useTxMap && !cr.KartUnassigned),
                    false);
            cvm.Position = cr.GridPosition + 1;
            cvm.GridPosition = cr.ClassGridPosition + 1;
            cvm.GridAlignment = cr.GridAlignment;
            cvm.RaceCompetitorId = cr.RaceCompetitorId;
            cvm.EventCompetitorId = cr.EventCompetitorId;
            cvm.IsUnassigned = cr.RaceCompetitorId < 1 || cr.EventCompetitorId < 1;
            cvm.CompetitorNumber = cr.Number;
            cvm.CompetitorName = cr.Name;
            cvm.TeamDriver = cr.TeamDriver;
            cvm.ClassCode = cr.ClassCode;
            cvm.SubClass = cr.SubClass;
            cvm.Novice = cr.IsNovice ? "N" : "";
            cvm.Qualification = cr.Qualification;
            cvm.Breakdown = cr.QualificationBreakdown;
            cvm.TransponderNumber = (cr.RaceCompetitorId < 0 || cr.EventCompetitorId < 0) && cr.TempTransponder is > 0 ? (int)cr.TempTransponder : cr.TransponderNumber;
            cvm.KartNumber = cr.KartNumber;
            cvm.KartUnassigned = cr.KartUnassigned;
            cvm.IsKartCompetitor = cr.IsKart;
            cvm.TyreType = cr.TyreType;
            cvm.NumberBgColour = cr.NumberBgColour;
            cvm.NumberFgColour = cr.NumberFgColour;
            cvm.TeamDriver = cr.TeamDriver;
            cvm.GroupCode = cr.GroupCode;
            cvm.Message = SetMessage(cr.TransponderNumber, cr.Number, useTxMap, hasKarts, cr.MissingTx, isDuplicateTx, isDuplicateNumber);
            return cvm;
        }

        /// <summary>
        /// Maps a confirmed result. Values are copied without blanking for unseen competitors, and
        /// Seen comes from Starter. Status and Message are not set, so they keep whatever the
        /// passed view model already held.
        /// </summary>
        public static CompetitorResultViewModel MapCompetitorResult(this ConfirmedResultInfo cr, CompetitorResultViewModel cvm, bool hasAssignedCompetitors, TimeStampPrecisionInfo precision)
        {
            cvm.Position = cr.Position;
            cvm.GridPosition = cr.GridPosition;
            cvm.FormattedPosition = cr.FormattedPosition;
            cvm.RaceCompetitorId = cr.RaceCompetitorId;
            cvm.IsUnassigned = cr.IsUnassigned;
            cvm.IsUnassignedKart = cr.IsKartCompetitor && hasAssignedCompetitors;
            cvm.IsKartCompetitor = cr.IsKartCompetitor;
            cvm.KartNumber = cr.KartNumber;
            cvm.KartUnassigned = cr.KartUnassigned;
            cvm.EventCompetitorId = cr.EventCompetitorId;
            cvm.CompetitorNumber = cr.Number;
            cvm.CompetitorName = cr.Name;
            cvm.TeamDriver = cr.DriverName;
            cvm.ClassCode = cr.CompetitorClass;
            cvm.RaceClassId = cr.CompetitorClassId;
            cvm.SubClass = cr.CompetitorSubClass;
            cvm.TransponderNumber = cr.TransponderNumber;
            cvm.NumberOfLaps = cr.NumberOfLaps;
            cvm.LapAdjustment = cr.LapAdjustment;
            cvm.IsAdjusted = cr.IsAdjusted;
            // The names shift between the two sides: the view model's Behind receives Gap and its
            // Gap receives Split.
            cvm.Behind = cr.Gap;
            cvm.Gap = cr.Split;
            cvm.BestLapNumber = cr.BestLapNumber;
            cvm.BestLaptime = new TimeStampViewModel(cr.BestLaptime, precision);
            cvm.AverageLapTime = new TimeStampViewModel(cr.AverageLapTime, precision);
            cvm.SecondBestLapTime = new TimeStampViewModel(cr.SecondBestLapTime, precision);
            cvm.ThirdBestLapTime = new TimeStampViewModel(cr.ThirdBestLapTime, precision);
            cvm.IsBestLapBestInRace = cr.IsBestLapInRace;
            // Both unconfirmed and confirmed record laps mark the best lap as a new record.
            cvm.IsBestLapNewRecord = cr.IsUnconfirmedRecordLap || cr.IsConfirmedRecordLap;
            cvm.RaceTime = new TimeStampViewModel(cr.RaceTime, precision);
            cvm.Seen = cr.Starter;
            cvm.GridPosition = cr.GridPosition;
            cvm.Qualification = cr.Qualification;
            cvm.Points = cr.Points;
            cvm.MustCountHeatPoints = cr.MustCountHeatPoints;
            cvm.ChampPoints = cr.ChampPoints;
            cvm.MustCountChampPoints = cr.MustCountChampPoints;
            cvm.Penalty = cr.Penalty;
            // The sector cells show the competitor's best sector times, not the last lap's splits
            // as in the live mapper.
            cvm.Sector1Time = new TimeStampViewModel(cr.BestS1, precision);
            cvm.IsBestSector1 = cr.IsBestS1;
            cvm.Sector2Time = new TimeStampViewModel(cr.BestS2, precision);
            cvm.IsBestSector2 = cr.IsBestS2;
            cvm.Sector3Time = new TimeStampViewModel(cr.BestS3, precision);
            cvm.IsBestSector3 = cr.IsBestS3;
            cvm.NumberBgColour = cr.NumberBgColour;
            cvm.NumberFgColour = cr.NumberFgColour;
            cvm.IsMember = cr.IsMember;
            cvm.Finisher = cr.Finisher;
            cvm.FinisherCalc = cr.FinisherCalc;
            cvm.NumberOfStops = cr.NumberOfStops;
            cvm.GroupCode = cr.GroupCode;
            return cvm;
        }

        /// <summary>
        /// Checks the flags in priority order and returns the first that is set: chequered, low
        /// battery, unmapped transponder, low signal. When none is set it returns an empty string.
        /// </summary>
        private static string MapStatus(bool takenChequered, bool lowBattery, bool unmappedTx, bool lowSignal)
        {
            if (takenChequered)
            {
                return "TakenChequered";
            }
            if (lowBattery)
            {
                return "LowBattery";
            }
            if (unmappedTx)
            {
                return "UnmappedTx";
            }
            if (lowSignal)
            {
                return "LowSignal";
            }
            return string.Empty;
        }
    }
}
