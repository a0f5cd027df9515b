using System;
using System.Linq;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Model;

namespace RaceManagement.Core.Model
{
    /// <summary>
    /// One line of a session result. The True values come from the timing; Adjusted values, set by
    /// hand, win over them, and penalties are added on top. Persisted entity: members are virtual
    /// so NHibernate can build lazy-loading proxies.
    /// </summary>
    public class ConfirmedResult : IEntity
    {
        private bool _starter;
        private bool _finisher;

        public virtual int Id { get; set; }
        public virtual Session Session { get; set; }
        public virtual RaceCompetitor RaceCompetitor { get; set; }
        public virtual short Position { get; set; }
        public virtual short? AdjustedPosition { get; set; }
        public virtual short? OriginalPosition { get; set; }
        public virtual int Transponder { get; set; }

        public virtual short TrueLaps { get; set; }
        public virtual short? AdjustedLaps { get; set; }
        public virtual short LapPenalty { get; set; }

        public virtual TimeStamp TrueRaceTime { get; set; }
        public virtual TimeStamp? AdjustedRaceTime { get; set; }
        public virtual TimeStamp RaceTimePenalty { get; set; }

        public virtual TimeStamp TrueBestLapTime { get; set; }
        public virtual TimeStamp? AdjustedBestLapTime { get; set; }
        public virtual TimeStamp BestLaptimePenalty { get; set; }
        public virtual TimeStamp BestLapTimestamp { get; set; }
        public virtual int BestLapNumber { get; set; }
        public virtual bool IsEligableForBestLap { get; set; }
        public virtual ResultBestLapStatus BestLapStatus { get; set; }

        /// <summary>
        /// Stored in the SecondBestLapTime column.
        /// </summary>
        public virtual TimeStamp? TrueSecondBestLapTime { get; set; }
        public virtual TimeStamp? AdjustedSecondBestLapTime { get; set; }
        public virtual TimeStamp? SecondBestLapTimestamp { get; set; }
        public virtual int? SecondBestLapNumber { get; set; }
        public virtual TimeStamp? ThirdBestLapTime { get; set; }
        public virtual TimeStamp? ThirdBestLapTimestamp { get; set; }
        public virtual int? ThirdBestLapNumber { get; set; }
        public virtual TimeStamp? AverageLapTime { get; set; }
        public virtual TimeStamp? Sector1Time { get; set; }
        public virtual int? BestSector1Lap { get; set; }
        public virtual TimeStamp? Sector2Time { get; set; }
        public virtual int? BestSector2Lap { get; set; }
        public virtual TimeStamp? Sector3Time { get; set; }
        public virtual int? BestSector3Lap { get; set; }
        public virtual float AverageRaceSpeed { get; set; }
        public virtual float BestLapAvSpeed { get; set; }
        public virtual int NumberOfStops { get; set; }

        public virtual double TrueHeatPoints { get; set; }
        public virtual double? AdjustedHeatPoints { get; set; }
        public virtual double TrueChampPoints { get; set; }
        public virtual double? AdjustedChampPoints { get; set; }

        public virtual bool? StarterOverride { get; set; }
        public virtual bool? FinisherOverride { get; set; }
        public virtual double FinisherCalc { get; set; }
        public virtual int PlacePenalties { get; set; }
        public virtual bool IsExcluded { get; set; }
        public virtual string ExclusionCode { get; set; }
        public virtual AdjustmentType AdjustmentType { get; set; }
        public virtual string Gap { get; set; }
        public virtual string Split { get; set; }

        /// <summary>
        /// Read and written through _starter; an override wins when reading.
        /// </summary>
        public virtual bool Starter
        {
            get => StarterOverride ?? _starter;
            set => _starter = value;
        }

        /// <summary>
        /// Read and written through _finisher; an override wins when reading.
        /// </summary>
        public virtual bool Finisher
        {
            get => FinisherOverride ?? _finisher;
            set => _finisher = value;
        }

        public virtual bool TrueStarter => _starter;
        public virtual bool TrueFinisher => _finisher;

        public virtual short AdjustedLapsValue => AdjustedLaps ?? TrueLaps;

        /// <summary>
        /// Laps counted: the adjusted or timed laps less any lap penalty.
        /// </summary>
        public virtual short Laps => (short)(AdjustedLapsValue - LapPenalty);

        public virtual TimeStamp RaceTime => (AdjustedRaceTime ?? TrueRaceTime) + RaceTimePenalty;

        public virtual TimeStamp BestLapTime =>
            (AdjustedBestLapTime ?? TrueBestLapTime) == TimeStamp.Zero
                ? TimeStamp.Zero
                : (AdjustedBestLapTime ?? TrueBestLapTime) + BestLaptimePenalty;

        public virtual TimeStamp? SecondBestLapTime => AdjustedSecondBestLapTime ?? TrueSecondBestLapTime;

        public virtual double HeatPoints => AdjustedHeatPoints ?? TrueHeatPoints;
        public virtual double ChampPoints => AdjustedChampPoints ?? TrueChampPoints;

        public virtual bool MustCountHeatPoints => RaceCompetitor?.MustCountHeatPoints ?? false;
        public virtual bool MustCountChampPoints => RaceCompetitor?.MustCountChampPoints ?? false;

        public virtual bool IsAdjusted =>
            AdjustedLaps != null || AdjustedRaceTime != null || AdjustedBestLapTime != null || AdjustedPosition != null
            || AdjustedHeatPoints != null || AdjustedChampPoints != null || StarterOverride != null || FinisherOverride != null;

        public virtual bool IsClassified => Starter && Finisher && !IsExcluded;

        public virtual int RaceCompetitorId => RaceCompetitor?.Id ?? 0;

        /// <summary>
        /// The competitor key results are matched on: the race competitor, or for an unknown
        /// transponder its negated number.
        /// </summary>
        public virtual int CompetitorId => RaceCompetitor != null ? RaceCompetitor.Id : -Transponder;
        public virtual int EventCompetitorId => RaceCompetitor?.EventCompetitorId ?? 0;
        public virtual short GridPosition => RaceCompetitor?.GridPosition ?? short.MaxValue;
        public virtual string Number => RaceCompetitor != null ? RaceCompetitor.CompetitorNumber : Transponder.ToString();
        public virtual string Name => RaceCompetitor != null ? RaceCompetitor.CompetitorName : "Unknown transponder";
        public virtual string ResultsNickname => RaceCompetitor?.ResultsNickname;
        public virtual string TeamDriver => RaceCompetitor?.Drivers == null ? null : string.Join(", ", RaceCompetitor.Drivers);
        public virtual string ClassCode => RaceCompetitor?.RaceClassCode ?? string.Empty;
        public virtual int RaceClassId => RaceCompetitor?.RaceClassId ?? 0;
        public virtual string SubClass => RaceCompetitor?.SubClass;
        public virtual string SubClassExcNovice => RaceCompetitor?.SubClassExcNovice;
        public virtual string PrintClassCode => string.IsNullOrWhiteSpace(SubClass) ? ClassCode : $"{ClassCode} {SubClass}";
        public virtual string Group => RaceCompetitor?.GroupName;
        public virtual string EventName => Session?.Event?.Name;
        public virtual string SessionName => Session?.Name;
        public virtual bool IsMember => RaceCompetitor != null && RaceCompetitor.IsMember;
        public virtual bool IsExcludedFromMeeting => RaceCompetitor != null && RaceCompetitor.ExcludedFromMeeting;
        public virtual bool ShouldShow => RaceCompetitor == null || !RaceCompetitor.Removed;
        public virtual bool IsLapRecord => BestLapStatus == ResultBestLapStatus.TrackRecord || BestLapStatus == ResultBestLapStatus.Accepted;
        public virtual string NumberBgColour => RaceCompetitor?.GetNumberPlateColour();
        public virtual string NumberFgColour => RaceCompetitor?.GetNumberPlateTextColour();

        public virtual string FormattedPosition => FormatPosition(Position, p => p.ToString());

        public virtual string FormattedPositionString => FormattedPosition;

        /// <summary>
        /// The exclusion code for an excluded result, "NS" for a non-starter, "NC" for a
        /// non-finisher, otherwise the position as formatted by the caller.
        /// </summary>
        public virtual string FormatPosition(int position, Func<int, string> formatter)
        {
            if (IsExcluded)
            {
                return string.IsNullOrWhiteSpace(ExclusionCode) ? "DSQ" : ExclusionCode;
            }

            if (!Starter)
            {
                return "NS";
            }

            return Finisher ? formatter(position) : "NC";
        }

        /// <summary>
        /// The short codes of this competitor's penalties in the session, comma separated; empty
        /// when adjustments are excluded.
        /// </summary>
        public virtual string FormattedShortPenalty(bool excludeAdjustments)
        {
            if (excludeAdjustments || RaceCompetitor == null || Session == null)
            {
                return string.Empty;
            }

            return string.Join(", ", Session.Penalties.Where(p => p.Competitor == RaceCompetitor).Select(p => p.ShortCode()));
        }

        /// <summary>
        /// The codes of this competitor's penalty types in the session, comma separated; empty
        /// when adjustments are excluded.
        /// </summary>
        public virtual string FormattedShortPenaltyCode(bool excludeAdjustments)
        {
            if (excludeAdjustments || RaceCompetitor == null || Session == null)
            {
                return string.Empty;
            }

            return string.Join(", ", Session.Penalties.Where(p => p.Competitor == RaceCompetitor).Select(p => p.Type?.Code ?? "*pen"));
        }

        /// <summary>
        /// Drops the penalty values added while the result was last worked out.
        /// </summary>
        public virtual void ClearPenalties()
        {
            LapPenalty = 0;
            RaceTimePenalty = TimeStamp.Zero;
            BestLaptimePenalty = TimeStamp.Zero;
            PlacePenalties = 0;
            OriginalPosition = null;
        }

        /// <summary>
        /// Drops every manual adjustment, so the result shows the timed values again.
        /// </summary>
        public virtual void Reset()
        {
            AdjustedLaps = null;
            AdjustedRaceTime = null;
            AdjustedBestLapTime = null;
            AdjustedPosition = null;
            AdjustedHeatPoints = null;
            AdjustedChampPoints = null;
            StarterOverride = null;
            FinisherOverride = null;
            AdjustmentType = default(AdjustmentType);
            ClearPenalties();
        }

        /// <summary>
        /// A hash of what the result shows; stable across runs, since it is stored.
        /// </summary>
        public virtual int CalculateHash()
        {
            return new Hash()
                .Add(RaceCompetitorId)
                .Add(Transponder)
                .Add(Position)
                .Add(Laps)
                .Add((int)RaceTime.LongValue)
                .Add((int)BestLapTime.LongValue)
                .Add(Starter ? 1 : 0)
                .Add(Finisher ? 1 : 0)
                .Add(IsExcluded ? 1 : 0)
                .Add((int)Math.Round(HeatPoints * 100))
                .Add((int)Math.Round(ChampPoints * 100))
                .Val;
        }
    }
}
