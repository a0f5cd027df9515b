using System;
using System.Linq;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;

namespace RaceManagement.Core.Model
{
    /// <summary>
    /// A competitor's line in the running order of a session: laps, times and the figures shown
    /// on timing screens, worked out from their laps.
    /// </summary>
    public class CompetitorInfo
    {
        public CompetitorInfo()
        {
        }

        /// <summary>
        /// A competitor on the grid who has not been seen yet.
        /// </summary>
        public CompetitorInfo(RaceCompetitor competitor, bool excludeAdjustments)
        {
            Competitor = competitor;
            GridPosition = competitor?.GridPosition ?? 0;
            Transponder = competitor?.TransponderNumber ?? 0;
            AdjustedLaps = excludeAdjustments || competitor?.LapAdjustment == null ? (short)0 : competitor.LapAdjustment.Value;
            RunComplete = competitor?.RunComplete ?? false;
            KartNumber = competitor?.KartNumber;
            Status = LapStatus.Regular;
        }

        public RaceCompetitor Competitor { get; set; }
        public int Transponder { get; set; }
        public int DisplayTransponder { get; set; }
        public short GridPosition { get; set; }
        public bool Seen { get; set; }
        public LapStatus Status { get; set; }

        public short NumberOfLaps { get; set; }

        /// <summary>
        /// The laps counted: the timed laps, or the lap total set by hand.
        /// </summary>
        public short AdjustedLaps { get; set; }

        public TimeStamp RaceTime { get; set; }
        public TimeStamp LastLapTimestamp { get; set; }
        public TimeStamp LastLaptime { get; set; }
        public TimeStamp PrevLaptime { get; set; }
        public TimeStamp LatestTimestamp { get; set; }
        public RawTimeStamp? RawTimeStamp { get; set; }

        public TimeStamp BestLaptime { get; set; }
        public TimeStamp BestLapTimestamp { get; set; }
        public int BestLapNumber { get; set; }
        public bool IsEligableForBestLap { get; set; }
        public TimeStamp? SecondBestLaptime { get; set; }
        public TimeStamp? SecondBestLapTimestamp { get; set; }
        public int? SecondBestLapNumber { get; set; }
        public TimeStamp? ThirdBestLaptime { get; set; }
        public TimeStamp? ThirdBestLapTimestamp { get; set; }
        public int? ThirdBestLapNumber { get; set; }
        public TimeStamp? AverageLaptime { get; set; }
        public TimeStamp EstimatedLaptime { get; set; }

        public TimeStamp? BestSector1Time { get; set; }
        public int? BestSector1Lap { get; set; }
        public TimeStamp? BestSector2Time { get; set; }
        public int? BestSector2Lap { get; set; }
        public TimeStamp? BestSector3Time { get; set; }
        public int? BestSector3Lap { get; set; }
        public bool IsBestSector1 { get; set; }
        public bool IsBestSector2 { get; set; }
        public bool IsBestSector3 { get; set; }

        public int NumberOfStops { get; set; }
        public bool IsBestLapNewRecord { get; set; }
        public bool IsCurrentLapNewRecord { get; set; }
        public bool IsCurrentLapPBestLap { get; set; }
        public ResultBestLapStatus BestLapStatus { get; set; }

        public int Position { get; set; }
        public int PositionChange { get; set; }
        public short RaceLapNumber { get; set; }
        public bool IsOnCurrentLap { get; set; }
        public string Gap { get; set; }
        public string Behind { get; set; }
        public TimeStamp GapDelta { get; set; }
        public TimeStamp OverdueThreshold { get; set; }
        public bool ShowOnScreen { get; set; }

        /// <summary>
        /// When this competitor's race time starts, relative to the session start.
        /// </summary>
        public TimeStamp? StartTimeOffset { get; set; }
        public TimeStamp RunStartTimestamp { get; set; }
        public bool RunComplete { get; set; }
        public bool TakenChequeredFlag { get; set; }
        public bool UnmappedTx { get; set; }
        public string KartNumber { get; set; }
        public Tuple<int, string, string>[] Karts { get; set; } = new Tuple<int, string, string>[0];
        public string DriverName { get; set; }

        /// <summary>
        /// Time since the session started at this competitor's last crossing.
        /// </summary>
        public TimeStamp SessionElapsedTime { get; set; }

        /// <summary>
        /// Sector times of the lap being run (or just completed), and whether each is the
        /// competitor's best.
        /// </summary>
        public TimeStamp? Sector1Time { get; set; }
        public TimeStamp? Sector2Time { get; set; }
        public TimeStamp? Sector3Time { get; set; }
        public bool IsPBestSector1 { get; set; }
        public bool IsPBestSector2 { get; set; }
        public bool IsPBestSector3 { get; set; }

        /// <summary>
        /// The sectors of the lap being run that are done so far.
        /// </summary>
        public int CurrentSector { get; set; }

        /// <summary>
        /// The expected time of each sector: the competitor's best so far.
        /// </summary>
        public TimeStamp?[] EstimatedSectorTimes { get; set; } = new TimeStamp?[0];

        public bool InPit { get; set; }
        public bool LowBattery { get; set; }
        public bool LowTxSignal { get; set; }
        public bool HasRetired { get; set; }

        /// <summary>
        /// The last stop in the pit lane: race times in and out, how long it took and on which lap.
        /// </summary>
        public TimeStamp LastPitEntryTime { get; set; }
        public TimeStamp LastPitExitTime { get; set; }
        public TimeStamp LastStopDuration { get; set; }
        public short LastPitLapNumber { get; set; }

        public int Id => RaceCompetitorId;
        public int CompetitorId => RaceCompetitorId;
        public TyreType TyreType => Competitor?.TyreType ?? default(TyreType);
        public SessionDuration Duration => Competitor?.BookedDuration;
        public short LapAdjustment => Competitor?.LapAdjustment ?? 0;
        public string FormattedSubClass => Competitor?.SubClass;
        public string ResultsName => string.IsNullOrWhiteSpace(Competitor?.ResultsNickname) ? CompetitorName : Competitor.ResultsNickname;
        public string NumberBgColour => Competitor?.GetNumberPlateColour();
        public string NumberFgColour => Competitor?.GetNumberPlateTextColour();
        public bool IsMember => Competitor != null && Competitor.IsMember;
        public bool IsNovice => Competitor != null && Competitor.IsNovice;
        public bool IsOwnerDriver => Competitor != null && Competitor.IsOwnerDriver;
        public string GroupName => Competitor?.GroupName;
        public Maintenance.Kart CompetitorKart => Competitor?.Karts?.FirstOrDefault();

        /// <summary>
        /// How the event assigns karts, as its number.
        /// </summary>
        public int OriginalKartAssignmentType => (int)(Competitor?.Session?.Event?.KartAssignmentType ?? default(KartAssignmentType));

        public int RaceCompetitorId => Competitor?.Id ?? -DisplayTransponder;
        public int EventCompetitorId => Competitor?.EventCompetitorId ?? 0;
        public bool IsUnmatchedTx => Competitor == null;
        public bool IsKartCompetitor => Competitor != null && Competitor.IsKartCompetitor;
        public bool KartUnassigned => Competitor != null && Competitor.KartUnassigned;
        public string CompetitorNumber => Competitor != null ? Competitor.CompetitorNumber : DisplayTransponder.ToString();
        public string CompetitorName => Competitor?.CompetitorName;
        public int CompetitorClassId => Competitor?.RaceClassId ?? 0;
        public string CompetitorClass => Competitor?.RaceClassCode;
        public string CompetitorClassName => Competitor?.RaceClassName;
        public string CompetitorSubClass => Competitor?.SubClassExcNovice;
        public string CountryCode => Competitor?.EventCompetitor?.Competitor?.CountryCode;

        /// <summary>
        /// The number to show for the display mode: the kart number or the transponder when that
        /// is the mode and one is known, otherwise the competitor number.
        /// </summary>
        public string CompetitorOrKartNumber(NumberDisplayMode numberDisplayMode)
        {
            if (numberDisplayMode == NumberDisplayMode.KartNumber && !string.IsNullOrWhiteSpace(KartNumber))
            {
                return KartNumber;
            }

            if (numberDisplayMode == NumberDisplayMode.TransponderNumber && Transponder > 0)
            {
                return Transponder.ToString();
            }

            return CompetitorNumber;
        }

        public CompetitorInfo Clone()
        {
            var clone = (CompetitorInfo)MemberwiseClone();
            clone.Karts = Karts?.ToArray();
            return clone;
        }

        public override string ToString()
        {
            return $"{Position} {CompetitorNumber} {AdjustedLaps} laps {RaceTime}";
        }
    }
}
