/*
 * Declares the contract for a flyout that edits a competitor of a running session; it is opened
 * through a single asynchronous Show call.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ObriNo.Core.Enums;
using ObriNoService.Contracts.Dto;

namespace ObriNo.UI.CommonViews.Flyouts
{
    /// <summary>
    /// Flyout for editing a competitor of a running session.
    /// </summary>
    public interface IEditLiveCompetitorFlyoutViewModel : Infrastructure.IFlyoutBaseViewModel
    {
        /// <summary>
        /// Show takes the competitor's kart, tyre, transponder-map and timestamp-precision data as
        /// arguments, alongside the event, session and competitor ids.
        /// </summary>
        Task Show(int eventId, int sessionId, int eventCompetitorId, int raceCompetitorId, string kartNumber, int? kartId, bool showTyres, TyreTypeInfo currentTyre, bool useTxMap, List<Tuple<string, bool>> availableTxKarts, List<int> availableKartIds, TimeStampPrecisionInfo timestampPrecision, EventCompetitorType eventCompetitorType, bool isImported);
    }
}
