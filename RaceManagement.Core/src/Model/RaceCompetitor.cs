using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using RaceManagement.Core.Model.Maintenance;

namespace RaceManagement.Core.Model
{
    /// <summary>
    /// An event competitor's entry in one session: grid slot, karts and run details. Persisted
    /// entity: members are virtual so NHibernate can build lazy-loading proxies.
    /// </summary>
    public class RaceCompetitor : IEntity
    {
        private ICollection<Kart> _karts = new HashSet<Kart>();
        private string _kartNumber;

        public virtual int Id { get; set; }
        public virtual Session Session { get; set; }
        public virtual EventCompetitor EventCompetitor { get; set; }
        public virtual short GridPosition { get; set; }
        public virtual string Qualification { get; set; }
        public virtual List<string> QualificationBreakdown { get; set; }
        public virtual List<string> Drivers { get; set; }
        public virtual bool Removed { get; set; }
        public virtual bool KartUnassigned { get; set; }
        public virtual int? TempTransponder { get; set; }
        public virtual short? LapAdjustment { get; set; }
        public virtual bool? NoChampPoints { get; set; }
        public virtual bool? NoHeatPoints { get; set; }

        /// <summary>
        /// Set when this entry's heat (championship) points may never be dropped from a merge.
        /// </summary>
        public virtual bool? MustCountHeatPoints { get; set; }
        public virtual bool? MustCountChampPoints { get; set; }

        /// <summary>
        /// The kart number this entry started the session in.
        /// </summary>
        public virtual string InitialKartNumber { get; set; }
        public virtual TyreType TyreType { get; set; }
        public virtual string Engine { get; set; }
        public virtual RaceCompetitorStatus CompetitorStatus { get; set; }
        public virtual SessionDuration BookedDuration { get; set; }
        public virtual bool? RunComplete { get; set; }
        public virtual DateTime? RunStartTime { get; protected set; }

        /// <summary>
        /// The karts driven in this session, read and written through _karts.
        /// </summary>
        public virtual ICollection<Kart> Karts
        {
            get => _karts;
            protected set => _karts = value;
        }

        /// <summary>
        /// The kart number from a transponder map, read and written through _kartNumber.
        /// </summary>
        public virtual string KartNumber
        {
            get => _kartNumber;
            protected set => _kartNumber = value;
        }

        public virtual int EventCompetitorId => EventCompetitor?.Id ?? 0;

        /// <summary>
        /// The transponder timed for this entry: a temporary one first, then an assigned kart's,
        /// then the event competitor's.
        /// </summary>
        public virtual int TransponderNumber
        {
            get
            {
                if (TempTransponder.HasValue && TempTransponder.Value > 0)
                {
                    return TempTransponder.Value;
                }

                var kart = KartUnassigned ? null : Karts?.FirstOrDefault();
                if (kart != null && kart.TransponderNumber > 0)
                {
                    return kart.TransponderNumber;
                }

                return EventCompetitor?.TransponderNumber ?? 0;
            }
        }

        public virtual string CompetitorNumber => EventCompetitor?.Number;
        public virtual string CompetitorName => EventCompetitor?.Name;
        public virtual string NumberAndName => EventCompetitor == null ? TransponderNumber.ToString() : EventCompetitor.NumberAndName;
        public virtual string ResultsNickname => EventCompetitor?.Competitor?.ResultsNickname;
        public virtual bool IsKartCompetitor => EventCompetitor?.Competitor?.IsKart == true;
        public virtual bool IsKart => IsKartCompetitor;
        public virtual bool IsRacing => EventCompetitor != null && EventCompetitor.IsRacing;
        public virtual bool IsMember => EventCompetitor != null && EventCompetitor.IsMember;
        public virtual bool IsNovice => EventCompetitor != null && EventCompetitor.IsNovice;
        private RaceClass RaceClass => EventCompetitor?.RaceClass;
        public virtual int RaceClassId => RaceClass?.Id ?? 0;
        public virtual string RaceClassCode => RaceClass?.Code;
        public virtual string RaceClassName => RaceClass?.Name;
        public virtual string SubClass => EventCompetitor?.SubClass;
        public virtual string SubClassExcNovice => EventCompetitor?.Competitor?.SubClass;
        public virtual TimeStamp.Precision TimingPrecision => RaceClass?.TimingPrecision ?? TimeStamp.Precision.Thousandths;
        public virtual CompetitorGroup Group => EventCompetitor?.Group;
        public virtual string GroupName => Group?.Name;
        public virtual bool IsOwnerDriver => RaceClass?.IsOwnerDriver ?? false;

        /// <summary>
        /// Where this entry goes in the list of competitors waiting for a kart: grid order.
        /// </summary>
        public virtual int SortOrder => GridPosition;
        public virtual int Bounty => GridPosition;
        public virtual bool ExcludedFromMeeting => EventCompetitor?.ExcludedFromMeeting ?? false;
        public virtual string ExclusionMessage => EventCompetitor?.ExclusionMessage;
        public virtual DateTime? WhenExcluded => EventCompetitor?.WhenExcluded;

        /// <summary>
        /// A setting on this entry wins over the one on the event competitor.
        /// </summary>
        public virtual bool IneligibleForChampPoints => NoChampPoints ?? EventCompetitor?.IneligibleForChampPoints ?? false;
        public virtual bool IneligibleForHeatPoints => NoHeatPoints ?? EventCompetitor?.IneligibleForHeatPoints ?? false;

        public virtual string GetNumberPlateColour()
        {
            return EventCompetitor?.GetNumberPlateColour();
        }

        public virtual string GetNumberPlateTextColour()
        {
            return EventCompetitor?.GetNumberPlateTextColour();
        }

        /// <summary>
        /// Puts the kart on this entry, replacing the others unless several are allowed; with
        /// retainAcrossSessions the event competitor keeps it for later sessions. Returns whether
        /// the allocation changed.
        /// </summary>
        public virtual bool AssignKarts(Kart kart, bool retainAcrossSessions, bool allowMultipleKarts)
        {
            var changed = KartUnassigned || !_karts.Contains(kart);
            if (!allowMultipleKarts)
            {
                changed = changed || _karts.Count > 1;
                _karts.Clear();
            }

            _karts.Add(kart);
            KartUnassigned = false;
            _kartNumber = kart.Number;

            if (retainAcrossSessions && EventCompetitor != null)
            {
                EventCompetitor.Karts.Clear();
                EventCompetitor.Karts.Add(kart);
                EventCompetitor.KartNumber = kart.Number;
            }

            return changed;
        }

        /// <summary>
        /// Takes the karts off this entry. When laps were already completed on them and those
        /// passings stay assigned, the karts are kept for the record and only marked unassigned.
        /// </summary>
        public virtual void ClearKarts(bool completedLaps, bool unassignPassings)
        {
            if (completedLaps && !unassignPassings)
            {
                KartUnassigned = true;
                return;
            }

            _karts.Clear();
            KartUnassigned = false;
        }

        /// <summary>
        /// Clears the transponder-map kart number, the same way ClearKarts treats completed laps.
        /// </summary>
        public virtual void ClearKartNumber(bool completedLaps, bool unassignPassings)
        {
            if (completedLaps && !unassignPassings)
            {
                KartUnassigned = true;
                return;
            }

            _kartNumber = null;
            KartUnassigned = false;
        }

        public virtual void SetKartNumber(string kartNumber, bool retainForEvent)
        {
            _kartNumber = kartNumber;
            KartUnassigned = false;
            if (retainForEvent && EventCompetitor != null)
            {
                EventCompetitor.KartNumber = kartNumber;
            }
        }

        /// <summary>
        /// Records the number of the kart now on this entry as the one it started in, so it stays
        /// known after the kart is moved on.
        /// </summary>
        public virtual void StoreKartNumber()
        {
            var kart = KartUnassigned ? null : _karts.FirstOrDefault();
            InitialKartNumber = kart?.Number ?? _kartNumber;
        }

        public virtual void SetRunStartTime(DateTime time, string kartNumber)
        {
            RunStartTime = time;
            if (!string.IsNullOrWhiteSpace(kartNumber))
            {
                _kartNumber = kartNumber;
            }
        }

        public virtual void ClearRunStartTime()
        {
            RunStartTime = null;
            RunComplete = null;
        }

        /// <summary>
        /// A hash of what the grid shows for this entry; stable across runs, since it is stored.
        /// </summary>
        public virtual int CalculateGridHash()
        {
            var hash = new Hash().Add(EventCompetitorId).Add(GridPosition).Add(TransponderNumber);
            foreach (var c in KartNumber ?? string.Empty)
            {
                hash.Add(c);
            }

            return hash.Val;
        }

        public override string ToString()
        {
            return NumberAndName;
        }
    }
}
