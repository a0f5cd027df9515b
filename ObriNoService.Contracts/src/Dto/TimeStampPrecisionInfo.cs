/*
 * Values start at 1, so default zero matches no name; Thousandth aliases Thousands.
 */
namespace ObriNoService.Contracts.Dto
{
    public enum TimeStampPrecisionInfo
    {
        Tenths = 1,
        Hundredths = 2,
        Thousands = 3,
        Thousandth = Thousands
    }
}
