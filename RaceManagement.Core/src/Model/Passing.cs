using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;

namespace RaceManagement.Core.Model
{
    /// <summary>
    /// One crossing of a timing loop by a transponder, or a photocell or manual time standing in
    /// for one. A matched photocell input gives the primary time and the transponder time becomes
    /// the fallback. Persisted entity: members are virtual so NHibernate can build lazy-loading
    /// proxies.
    /// </summary>
    public class Passing : IEntity
    {
        private const int LowBatteryFlag = 1;
        private const int ResendFlag = 2;
        private const int UtcFlag = 4;
        private const int TimeSyncFlag = 8;
        private const int YellowFlagFlag = 16;
        private const int LapTimeDisallowedFlag = 32;

        private IList<AuxInput> _auxInputs = new List<AuxInput>();

        protected Passing()
        {
        }

        public Passing(
            Loop loop,
            int passingNumber,
            int transponder,
            RawTimeStamp timestamp,
            DateTime? time,
            short hits,
            double signal,
            Session session,
            RaceCompetitor raceCompetitor,
            short? lapNumber = null,
            PassingStatus status = PassingStatus.Valid,
            PassingSource source = PassingSource.Transponder,
            int displayTransponder = 0,
            bool? lowBattery = null,
            bool? isResend = null,
            bool? isUtc = null,
            bool? timeSync = null,
            bool yellowFlag = false)
        {
            Loop = loop;
            PassingNumber = passingNumber;
            Transponder = transponder;
            RawTimestamp = timestamp;
            Time = time;
            Hits = hits;
            Signal = signal;
            Session = session;
            RaceCompetitor = raceCompetitor;
            LapNumber = lapNumber;
            Status = status;
            Source = source;
            DisplayTransponder = displayTransponder == 0 ? transponder : displayTransponder;
            LowBattery = lowBattery ?? false;
            IsResend = isResend ?? false;
            IsUtc = isUtc ?? false;
            TimeSync = timeSync ?? false;
            IsYellowFlag = yellowFlag;
        }

        /// <summary>
        /// A passing made from a photocell input, which has no transponder reading of its own.
        /// </summary>
        public Passing(
            Loop loop,
            int passingNumber,
            int transponder,
            RawTimeStamp timestamp,
            DateTime? time,
            short physicalSensor,
            double sensorPrecision,
            Session session,
            RaceCompetitor raceCompetitor,
            PassingSource source,
            PassingStatus status,
            bool isYellowFlagPassing)
            : this(loop, passingNumber, transponder, timestamp, time, physicalSensor, sensorPrecision, session, raceCompetitor,
                lapNumber: null, status: status, source: source, yellowFlag: isYellowFlagPassing)
        {
        }

        /// <summary>
        /// A passing entered by hand or by another non-decoder source, with no passing number and
        /// no clock time.
        /// </summary>
        public static Passing Create(
            Loop loop,
            int transponder,
            RawTimeStamp timestamp,
            short hits,
            double signal,
            Session session,
            RaceCompetitor raceCompetitor,
            PassingStatus status,
            PassingSource source)
        {
            return new Passing(loop, 0, transponder, timestamp, null, hits, signal, session, raceCompetitor, status: status, source: source);
        }

        public virtual long Id { get; set; }
        public virtual Loop Loop { get; set; }
        public virtual int PassingNumber { get; set; }
        public virtual int Transponder { get; set; }

        /// <summary>
        /// Read only: the transponder's short display number, looked up by a formula.
        /// </summary>
        public virtual int DisplayTransponder { get; set; }

        /// <summary>
        /// Stored in the Timestamp column.
        /// </summary>
        public virtual RawTimeStamp RawTimestamp { get; set; }
        public virtual DateTime? Time { get; set; }
        public virtual short Hits { get; set; }
        public virtual double Signal { get; set; }
        public virtual double? Noise { get; set; }
        public virtual short? LapNumber { get; set; }
        public virtual PassingStatus Status { get; set; }
        public virtual PassingSource Source { get; set; }
        public virtual string Driver { get; set; }
        public virtual TyreType TyreType { get; set; }
        public virtual Session Session { get; set; }
        public virtual RaceCompetitor RaceCompetitor { get; set; }

        /// <summary>
        /// The bool settings below packed as bits; the column they are stored in.
        /// </summary>
        public virtual int StatusFlags { get; set; }

        public virtual IList<AuxInput> AuxInputs
        {
            get => _auxInputs;
            protected set => _auxInputs = value;
        }

        public virtual int EventCompetitorId => RaceCompetitor?.EventCompetitorId ?? 0;

        /// <summary>
        /// The race competitor id, or for an unknown transponder the negated display number, as
        /// lap and sector records use.
        /// </summary>
        public virtual int RaceCompetitorId => RaceCompetitor?.Id ?? -DisplayTransponder;
        public virtual string CompetitorName => RaceCompetitor?.CompetitorName;
        public virtual string CompetitorNumber => RaceCompetitor?.CompetitorNumber;

        public virtual bool IsAux => Source == PassingSource.Photocell || AuxInputs.Any(a => !a.Discarded);
        public virtual bool IsTransponder => Transponder > 0;

        /// <summary>
        /// The photocell time when a live input is matched, else this passing's own time; the
        /// second item tells which.
        /// </summary>
        public virtual (RawTimeStamp, TimingSource) PrimaryRawTimestamp
        {
            get
            {
                var aux = AuxInputs.Where(a => !a.Discarded).OrderBy(a => a.RawTimestamp).FirstOrDefault();
                return aux != null
                    ? (aux.RawTimestamp, TimingSource.Photocell)
                    : (RawTimestamp, Source == PassingSource.Photocell ? TimingSource.Photocell : TimingSource.Passing);
            }
        }

        /// <summary>
        /// This passing's own time when a photocell time replaces it, otherwise nothing.
        /// </summary>
        public virtual (RawTimeStamp, TimingSource)? FallbackRawTimestamp =>
            AuxInputs.Any(a => !a.Discarded) ? (RawTimestamp, TimingSource.Passing) : ((RawTimeStamp, TimingSource)?)null;

        public virtual (TimeStamp, TimingSource) PrimaryTimestamp
        {
            get
            {
                var (raw, source) = PrimaryRawTimestamp;
                return (raw.ToTimeStamp(), source);
            }
        }

        public virtual (TimeStamp, TimingSource)? FallbackTimestamp
        {
            get
            {
                var fallback = FallbackRawTimestamp;
                return fallback.HasValue ? (fallback.Value.Item1.ToTimeStamp(), fallback.Value.Item2) : ((TimeStamp, TimingSource)?)null;
            }
        }

        public virtual bool LowBattery
        {
            get => GetFlag(LowBatteryFlag);
            set => SetFlag(LowBatteryFlag, value);
        }

        public virtual bool IsResend
        {
            get => GetFlag(ResendFlag);
            set => SetFlag(ResendFlag, value);
        }

        public virtual bool IsUtc
        {
            get => GetFlag(UtcFlag);
            set => SetFlag(UtcFlag, value);
        }

        public virtual bool TimeSync
        {
            get => GetFlag(TimeSyncFlag);
            set => SetFlag(TimeSyncFlag, value);
        }

        public virtual bool IsYellowFlag
        {
            get => GetFlag(YellowFlagFlag);
            set => SetFlag(YellowFlagFlag, value);
        }

        public virtual bool LapTimeDisallowed
        {
            get => GetFlag(LapTimeDisallowedFlag);
            set => SetFlag(LapTimeDisallowedFlag, value);
        }

        /// <summary>
        /// Matches a photocell input to this passing; its time becomes the primary time.
        /// </summary>
        public virtual void AddAuxInput(AuxInput auxInput)
        {
            if (!_auxInputs.Contains(auxInput))
            {
                _auxInputs.Add(auxInput);
            }

            auxInput.Passing = this;
        }

        public virtual void RemoveAuxInput(AuxInput auxInput)
        {
            _auxInputs.Remove(auxInput);
            if (auxInput.Passing == this)
            {
                auxInput.Passing = null;
            }
        }

        private bool GetFlag(int flag) => (StatusFlags & flag) != 0;

        private void SetFlag(int flag, bool value)
        {
            StatusFlags = value ? StatusFlags | flag : StatusFlags & ~flag;
        }

        public override string ToString()
        {
            return $"{Id} tx:{Transponder} ts:{RawTimestamp} {Status}";
        }
    }
}
