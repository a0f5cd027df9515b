/*
 * Two distinct values, OneSession 0 and OddAndEven 1; the other names alias them.
 */
namespace ObriNoService.Contracts.Dto.Import
{
    public enum ClassGroupPracticeType
    {
        OneSession,
        OddAndEven,
        SingleSession = OneSession,
        TimeTrial = OneSession,
        TimedForQual = OneSession,
        Running = OddAndEven
    }
}
