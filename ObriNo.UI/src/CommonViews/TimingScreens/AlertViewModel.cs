/*
 * Alert record for one competitor: its type, message text, lap and number-badge colours, held in
 * auto-properties that raise no change notifications.
 */
using ObriNo.Core.UI.Infrastructure;
using System;

namespace ObriNo.UI.CommonViews.TimingScreens
{
    public class AlertViewModel
    {
        public AlertType Type { get; set; }
        public int RaceCompetitorId { get; set; }
        public string CompetitorNumber { get; set; }
        public string Text { get; set; }
        public int LapNumber { get; set; }

        public string NumberBgColour { get; set; }
        public string NumberFgColour { get; set; }
    }
}
