/*
 * A race variant that bases race time on the first passing time rather than the race start.
 */
namespace RaceManagement.Core.Model.SessionTypes
{
    public class TimeTrial : Race
    {
        protected override RaceTimeBasedOn RaceTimeCalculation => RaceTimeBasedOn.FirstPassingTime;
    }
}
