/*
 * Maps an event type to the two-letter code used for it, with General and every other value
 * sharing one code.
 */
using ObriNo.Core.Enums;

namespace ObriNo.UI.Infrastructure
{
    public static class TemplateExtensions
    {
        public static string ToEventTypeCode(this EventType eventType)
        {
            switch (eventType)
            {
                case EventType.General:
                    return "ST";

                case EventType.ArriveAndDrive:
                    return "AD";

                case EventType.Endurance:
                    return "EN";

                case EventType.GrandPrix:
                    return "GP";

                // Values without a case, including undefined enum numbers, fall back to General's
                // code.
                default:
                    return "ST";
            }
        }
    }
}
