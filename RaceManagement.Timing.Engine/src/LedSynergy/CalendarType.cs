/*
 * Calendar codes 0 to 3, passed as nCalendar to the display library's clock call.
 */
namespace RaceManagement.Timing.Engine.LedSynergy
{
    public enum CalendarType
    {
        Gregorian = 0x00,
        LunarDateTime = 0x01,
        ChineseLunarSolarTerms = 0x02,
        LunaDateTimePlusSolarTerms = 0x03,
    }
}
