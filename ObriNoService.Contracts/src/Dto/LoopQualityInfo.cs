/*
 * Quality levels 0 to 3; Warning and Bad are aliases equal to Medium and Poor.
 */
namespace ObriNoService.Contracts.Dto
{
    public enum LoopQualityInfo
    {
        None,
        Good,
        Medium,
        Poor,
        Warning = Medium,
        Bad = Poor
    }
}
