/*
 * Two clock styles; reordering the members changes their numeric values.
 */
namespace ObriNo.Web.Private.Core.Model.Domain
{
    public enum TimeFormat
    {
        TwelveHour,
        TwentyFourHour
    }
}
