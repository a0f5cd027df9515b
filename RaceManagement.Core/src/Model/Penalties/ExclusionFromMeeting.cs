
namespace RaceManagement.Core.Model.Penalties
{
    /// <summary>
    /// Same as exclusion from race but this exclusion is from the whole meeting, so applies to all races
    /// </summary>
    public class ExclusionFromMeeting : Exclusion
    {
        public override string FormattedPenalty
        {
            get
            {
                return base.FormattedPenalty + " from meeting";
            }
        }

        protected override PenaltyBase CreateClone()
        {
            return new ExclusionFromMeeting();
        }
    }

}
