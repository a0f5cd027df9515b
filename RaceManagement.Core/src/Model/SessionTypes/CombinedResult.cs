/*
 * A session type that is not a race, keeps the first lap in best-lap calculations and measures
 * race time from the race start time.
 */
using ObriNo.Core.Model;
using System;
using System.Collections.Generic;

namespace RaceManagement.Core.Model.SessionTypes
{
    public class CombinedResult : SessionTypeBase
    {
        public override bool IsRace => false;
        public override bool ExcludeFirstLapFromBestLaps => false;
        /// <summary>
        /// Orders confirmed results by ascending grid position. Equal grid positions compare as 0,
        /// so any further ordering is left to the caller's sort.
        /// </summary>
        public override int Compare(ConfirmedResult cr1, ConfirmedResult cr2)
        {
            return cr1.GridPosition.CompareTo(cr2.GridPosition);
        }

        public override void SortResult(IList<ConfirmedResult> result, TimeStamp.Precision precision)
        {
            throw new NotImplementedException();
        }

        public override IList<CompetitorInfo> SortFormationOrder(List<CompetitorInfo> entrantDetails)
        {
            throw new NotImplementedException();
        }

        public override IList<CompetitorInfo> SortRunningOrder(List<CompetitorInfo> entrantDetails)
        {
            throw new NotImplementedException();
        }

        public override string FormatFormationGap(CompetitorInfo leader, CompetitorInfo entrantInfo, TimeStamp.Precision precision)
        {
            throw new NotImplementedException();
        }

        public override string FormatGap(CompetitorInfo leader, CompetitorInfo entrantInfo, TimeStamp.Precision precision, bool isOverdue)
        {
            throw new NotImplementedException();
        }

        public override string FormatGap(ConfirmedResult leader, ConfirmedResult entrantInfo, TimeStamp.Precision precision)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Race time counts from the race start. TimeTrial instead uses the first passing time.
        /// </summary>
        protected override RaceTimeBasedOn RaceTimeCalculation
        {
            get { return RaceTimeBasedOn.RaceStartTime; }
        }
    }
}
