using ObriNo.Core.Enums;

namespace ObriNo.UI.Infrastructure
{
    public static class TemplateExtensions
    {
        /// <summary>
        /// Two-letter code per event type; any unlisted value gets "ST", the same as Stage.
        /// </summary>
        public static string ToEventTypeCode(this EventType eventType)
        {
            switch (eventType)
            {
                case EventType.Stage:
                    return "ST";

                case EventType.Aggregate:
                    return "AD";

                case EventType.Entrant:
                    return "EN";

                case EventType.Group:
                    return "GP";

                default:
                    return "ST";
            }
        }
    }
}
