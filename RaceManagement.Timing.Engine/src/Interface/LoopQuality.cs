/*
 * Grades loop quality from Good to Bad, with None as the zero default.
 */
namespace RaceManagement.Timing.Engine.Interface
{
    public enum LoopQuality
    {
        None,
        Good,
        Medium,
        Poor,
        Bad,
    }
}
