using System;
using ObriNo.Core.Model;

namespace ObriNoService.Displays
{
    /// <summary>
    /// Defines the contract for publishing race result data to web-based displays and timing screens.
    /// </summary>
    /// <remarks>
    /// This interface provides methods for:
    ///     - Broadcasting finishing kiosk updates.
    ///     - Broadcasting leaderboard updates
    ///     - Broadcasting race status updates.
    /// </remarks>
    public interface IResultsWebPublisher : IDisposable
    {
        /// <summary>
        /// Publishes finishing kiosk records to the display endpoints.
        /// Broadcasts the most recent finishing kiosk entries to all connected display clients.
        /// </summary>
        void PublishFinishingKiosk();

        /// <summary>
        /// Publishes leaderboard data to the display endpoints.
        /// Broadcasts ranked race results or standings to all connected display clients for real-time event leaderboard display.
        /// </summary>
        void PublishLeaderboard();

        /// <summary>
        /// Publishes current race status to the display endpoints.
        /// Broadcasts status for all boats in a race.
        /// </summary>
        void PublishRaceStatus();
    }
}
