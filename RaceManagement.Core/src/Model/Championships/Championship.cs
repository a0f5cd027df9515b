/*
 * Entity holding a championship's scoring rules for one race class (drop-score, must-count, bonus
 * and display settings) together with its competitors. All instance members are virtual, so
 * subclasses can override them. The sort helpers pick a direction from LowHigh: SortScores starts
 * a ranking, AddSort adds tie-break keys in the same direction, and ReverseScores gives the
 * opposite order.
 */
using ObriNo.Core.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RaceManagement.Core.Model.Championships
{
    public class Championship : IEntity
    {
        /// <summary>
        /// Readonly field, so the list object itself never changes; AddCompetitor is the shown way
        /// to add to it.
        /// </summary>
        private readonly IList<Competitor> _competitors;
        /// <summary>
        /// Not readonly, because the BonusPoints setter may swap in a new list.
        /// </summary>
        private IList<ChampionshipBonusPoints> _bonusPoints;

        public Championship()
        {
            _competitors = new List<Competitor>();
            _bonusPoints = new List<ChampionshipBonusPoints>();

            // Zero scores may be dropped by default, and both round arrays start empty rather than
            // null; MandatoryRounds is left null until it is set.
            CanDropZeroScores = true;
            MustCountRounds = new int[0];
            AbandonedRounds = new int[0];
        }

        public virtual int Id { get; set; }
        public virtual string Name { get; set; }
        public virtual RaceClass RaceClass { get; set; }
        public virtual string ChampionshipCode { get; set; }

        public virtual int PenaltyThreshold { get; set; }
        public virtual bool CanDropZeroScores { get; set; }
        public virtual int? MaximumZeroOrMissingScoresToCount { get; set; }
        public virtual MustCountExclusionOption MustCountExclusions { get; set; }
        public virtual bool SplitBySubClass { get; set; }
        public virtual bool SeparateNovices { get; set; }
        public virtual bool ShowInList { get; set; }
        public virtual bool Archived { get; set; }
        public virtual bool MembersOnly { get; set; }
        public virtual bool CombineRoundScores { get; set; }
        public virtual int NumberOfRounds { get; set; }

        public virtual short HeatsPerRound { get; set; }

        public virtual short PreFinalsPerRound { get; set; }

        public virtual short FinalsPerRound { get; set; }

        public virtual short MinEntry { get; set; }

        public virtual bool DropWholeRounds { get; set; }
        public virtual short RoundsToDrop { get; set; }

        public virtual short HeatsToDrop { get; set; }

        public virtual short PreFinalsToDrop { get; set; }

        public virtual short FinalsToDrop { get; set; }

        public virtual short DropScoresFromRound { get; set; }
        public virtual ChampionshipDropScoreOption DropScoreOption { get; set; }

        public virtual int[] MustCountRounds { get; set; }
        public virtual bool? MustCountNonMemberRounds { get; set; }
        public virtual int[] AbandonedRounds { get; set; }
        public virtual int[] MandatoryRounds { get; set; }

        /// <summary>
        /// Live view over the backing list, so competitors added later show through.
        /// </summary>
        public virtual IEnumerable<Competitor> Competitors => _competitors;

        public virtual bool LowHigh { get; set; }
        public virtual bool AutoUpload { get; set; }
        public virtual bool ShowDriverNumber { get; set; }

        /// <summary>
        /// A null value resets the field to a fresh empty list. When no list is held yet, the given
        /// one is taken as is. Otherwise the same list object is kept and its contents are
        /// replaced: for example, an existing [A, B] set to [C] ends as the same list holding [C].
        /// </summary>
        public virtual IList<ChampionshipBonusPoints> BonusPoints
        {
            get => _bonusPoints;
            set
            {
                if (value == null)
                {
                    _bonusPoints = new List<ChampionshipBonusPoints>();
                    return;
                }

                if (_bonusPoints == null)
                {
                    _bonusPoints = value;
                    return;
                }

                // The snapshot comes first because value may be the very list held here. In that
                // case Clear would empty it before the loop reads it, whereas with the copy,
                // assigning [A, B] to itself keeps [A, B].
                var existing = value.ToArray();
                _bonusPoints.Clear();

                foreach (var p in existing)
                {
                    _bonusPoints.Add(p);
                }
            }
        }

        /// <summary>
        /// Sets the back reference before adding, so each listed competitor points at this
        /// championship. Adding the same competitor twice stores it twice.
        /// </summary>
        public virtual void AddCompetitor(Competitor c)
        {
            c.Championship = this;
            _competitors.Add(c);
        }

        /// <summary>
        /// Builds a placeholder championship for a race class, hidden from lists; every other
        /// setting keeps the constructor defaults.
        /// </summary>
        public static Championship CreateDummy(RaceClass rc)
        {
            return new Championship
            {
                RaceClass = rc,
                Name = "Non-championship event",
                ShowInList = false
            };
        }

        /// <summary>
        /// When LowHigh is false the highest score comes first, and when it is true the lowest
        /// does. For example, scores 10, 25 and 18 give 25, 18, 10 with LowHigh false and 10, 18,
        /// 25 with it true. The query is deferred until enumerated.
        /// </summary>
        public virtual IOrderedEnumerable<TSource> SortScores<TSource, TKey>(IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        {
            return !LowHigh ? source.OrderByDescending(keySelector) : source.OrderBy(keySelector);
        }

        /// <summary>
        /// Adds a tie-break in the same direction as SortScores, so it should be applied to that
        /// method's result.
        /// </summary>
        public virtual IOrderedEnumerable<TSource> AddSort<TSource, TKey>(IOrderedEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        {
            return !LowHigh ? source.ThenByDescending(keySelector) : source.ThenBy(keySelector);
        }

        /// <summary>
        /// Sorts in the direction opposite to SortScores for the same LowHigh setting.
        /// </summary>
        public virtual IOrderedEnumerable<TSource> ReverseScores<TSource, TKey>(IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        {
            return !LowHigh ? source.OrderBy(keySelector) : source.OrderByDescending(keySelector);
        }
    }
}
