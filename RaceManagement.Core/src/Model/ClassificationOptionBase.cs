using System;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;

namespace RaceManagement.Core.Model
{
    /// <summary>
    /// A promoter's rule for which starters of a race are classified as finishers. Persisted
    /// entity: members are virtual so NHibernate can build lazy-loading proxies; the subclass is
    /// told apart by the discriminator column.
    /// </summary>
    public abstract class ClassificationOptionBase : IEntity
    {
        public virtual int Id { get; set; }

        public abstract ClassificationOption Type { get; }

        /// <summary>
        /// Whether a competitor is a finisher, and the figure the rule compared (laps or a
        /// percentage of the leader).
        /// </summary>
        public abstract Tuple<bool, double> IsFinisher(bool starter, short laps, TimeStamp raceTime, short leaderLaps, TimeStamp leaderRaceTime);

        /// <summary>
        /// Sets the limit this rule uses (laps or percentage) and returns the rule.
        /// </summary>
        public abstract ClassificationOptionBase Update(int laps, double percentage);

        public static ClassificationOptionBase Create(ClassificationOption option, int laps, double percentage)
        {
            switch (option)
            {
                case ClassificationOption.AllCarsWithNoMinimum:
                    return new AllCarsClassification();
                case ClassificationOption.MinimumLaps:
                    return new MinimumLapsClassification { MinLaps = laps };
                case ClassificationOption.PercentageLapDown:
                    return new PercentageLapsClassification { MinPercentage = percentage };
                case ClassificationOption.PercentageTime:
                    return new PercentageTimeClassification { MinPercentage = percentage };
                default:
                    throw new ArgumentException($"Unsupported classification type {option}", nameof(option));
            }
        }
    }

    /// <summary>
    /// Every starter is classified.
    /// </summary>
    public class AllCarsClassification : ClassificationOptionBase
    {
        public override ClassificationOption Type => ClassificationOption.AllCarsWithNoMinimum;

        public override Tuple<bool, double> IsFinisher(bool starter, short laps, TimeStamp raceTime, short leaderLaps, TimeStamp leaderRaceTime)
        {
            return Tuple.Create(starter, (double)laps);
        }

        public override ClassificationOptionBase Update(int laps, double percentage)
        {
            return this;
        }
    }

    /// <summary>
    /// A starter is classified after completing at least MinLaps laps.
    /// </summary>
    public class MinimumLapsClassification : ClassificationOptionBase
    {
        public virtual int MinLaps { get; set; }

        public override ClassificationOption Type => ClassificationOption.MinimumLaps;

        public override Tuple<bool, double> IsFinisher(bool starter, short laps, TimeStamp raceTime, short leaderLaps, TimeStamp leaderRaceTime)
        {
            return Tuple.Create(starter && laps >= MinLaps, (double)laps);
        }

        public override ClassificationOptionBase Update(int laps, double percentage)
        {
            MinLaps = laps;
            return this;
        }
    }

    /// <summary>
    /// A starter is classified after completing at least MinPercentage percent of the leader's
    /// laps.
    /// </summary>
    public class PercentageLapsClassification : ClassificationOptionBase
    {
        public virtual double MinPercentage { get; set; }

        public override ClassificationOption Type => ClassificationOption.PercentageLapDown;

        public override Tuple<bool, double> IsFinisher(bool starter, short laps, TimeStamp raceTime, short leaderLaps, TimeStamp leaderRaceTime)
        {
            var percentage = leaderLaps <= 0 ? 100d : laps * 100d / leaderLaps;
            return Tuple.Create(starter && percentage >= MinPercentage, percentage);
        }

        public override ClassificationOptionBase Update(int laps, double percentage)
        {
            MinPercentage = percentage;
            return this;
        }
    }

    /// <summary>
    /// A starter is classified after racing for at least MinPercentage percent of the leader's
    /// race time.
    /// </summary>
    public class PercentageTimeClassification : ClassificationOptionBase
    {
        public virtual double MinPercentage { get; set; }

        public override ClassificationOption Type => ClassificationOption.PercentageTime;

        public override Tuple<bool, double> IsFinisher(bool starter, short laps, TimeStamp raceTime, short leaderLaps, TimeStamp leaderRaceTime)
        {
            var percentage = leaderRaceTime <= TimeStamp.Zero ? 100d : raceTime.TotalMilliseconds * 100d / leaderRaceTime.TotalMilliseconds;
            return Tuple.Create(starter && percentage >= MinPercentage, percentage);
        }

        public override ClassificationOptionBase Update(int laps, double percentage)
        {
            MinPercentage = percentage;
            return this;
        }
    }
}
