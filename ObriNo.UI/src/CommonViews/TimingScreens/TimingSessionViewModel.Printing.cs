/*
 * Offers the session's printable reports, along with the drag-drop callbacks, comment, penalties
 * and disposal members of the same view model. Each print method opens the shared
 * `_printOptionsFlyout` with a title, a report type, an options view model or null, and a
 * callback. The callback receives the PDF flag and copy count and calls the matching report
 * endpoint. Options are read inside the callback, so the choices made in the flyout are the ones
 * printed. Most reports are requested for this session alone, passed as a one-element id array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privenex.Licencing;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.UI.CommonViews.Flyouts;
using ObriNo.UI.CommonViewModels;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Modules.Events;
using ObriNo.UI.Modules.Timing;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Command.Reports;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using Caliburn.Micro;
using GongSolutions.Wpf.DragDrop;

#pragma warning disable 1998

namespace ObriNo.UI.CommonViews.TimingScreens
{
    /// <summary>
    ///     Session View Model, Contains all commands and buttons in view
    /// </summary>
    public partial class TimingSessionViewModel : ScreenEx, IDropTarget, IDragSource, IDisposable
    {
        /// <summary>
        /// Drag Drop handlers
        /// </summary>
        /// <param name="dropInfo"></param>
        public void Dropped(IDropInfo dropInfo)
        {
        }

        /// <summary>
        /// Both drag-drop callbacks are empty.
        /// </summary>
        public void DragCancelled()
        {
        }

        /// <summary>
        /// The exception is logged, and returning `true` tells the drag-drop library that it has
        /// been handled.
        /// </summary>
        public bool TryCatchOccurredException(Exception exception)
        {

            _logger.Error("Error occurred", exception);

            return true;
        }

        /// <summary>
        /// The adjusted-result, multiple-group and separate-by-class options are worked out before
        /// the flyout opens. With no current view, `anyIsAdjusted` is false. The class filter is
        /// read only when printing.
        /// </summary>
        private async Task PrintResult()
        {
            var anyIsAdjusted = CurrentView?.Competitors.Any(x => x.IsAdjusted) ?? false;

            var hasMultipleGroups = SessionInfo != null && SessionInfo.Groups.Length > 1;

            var options = new OverallResultPrintOptionsViewModel(anyIsAdjusted, hasMultipleGroups, SessionInfo?.SeparateResultByClass ?? false);

            await _printOptionsFlyout
                .Show("Result", ReportTypeInfo.ResultReports, true, options, async (pdf, copies) =>
                {
                    var filter = GetClassFilterInfo();

                    return await _timingServiceClient.Reports.PrintResult(new[] { SessionId }, pdf, copies, options.PrintLaptimes, options.PrintUnadjustedResult, filter, options.SeparateResultByClass);
                });

        }

        /// <summary>
        /// The first group's id is used, or 0 when there are no groups. Any exception from building
        /// or showing the flyout is swallowed.
        /// </summary>
        private async Task PrintHeatGrids()
        {
            try
            {
                var options = new HeatGridsPrintOptionsViewModel(_eventId, _timingServiceClient, SessionInfo.Groups.Select(g => g.Id).FirstOrDefault(), _eventSettings.DefaultGridReportFormat);

                await _printOptionsFlyout
                    .Show("Heat Grids", ReportTypeInfo.GridReports, true, options, async (pdf, copies) =>
                    {
                        return await PrintHeatGridsWithOptions(options, pdf, copies);
                    });
            }
            catch (Exception)
            {
            }
        }

        private async Task PrintRaceStartReport()
        {

            await _printOptionsFlyout
                .Show("Race Start", ReportTypeInfo.None, true, null, async (pdf, copies) =>
                {
                    return await _timingServiceClient.Reports.PrintRaceStartReport(SessionId, pdf, copies);
                });


        }

        private async Task PrintLapChart()
        {

            await _printOptionsFlyout
                .Show("Lap Chart", ReportTypeInfo.None, true, null, async (pdf, copies) =>
                {
                    return await _timingServiceClient.Reports.PrintLapChart(new[] { SessionId }, pdf, copies);
                });


        }

        private async Task PrintFormationAnalysis()
        {

            await _printOptionsFlyout
                .Show("Formation Analysis", ReportTypeInfo.None, true, null, async (pdf, copies) =>
                {
                    return await _timingServiceClient.Reports.PrintFormationAnalysisReport(new[] { SessionId }, pdf, copies);
                });

        }

        /// <summary>
        /// Blank driver numbers mean every competitor with a race competitor id above 0. Otherwise
        /// the comma list is trimmed and empty entries dropped: "12, 7,,3" gives "12", "7" and "3".
        /// Numbers that match no competitor produce no event competitor id.
        /// </summary>
        private async Task PrintLaptimes()
        {
            if (CurrentView == null)
            {
                return;
            }

            var options = new PrintLaptimesOptionsViewModel();

            await _printOptionsFlyout
                .Show("Laptimes", ReportTypeInfo.None, true, options, async (pdf, copies) =>
                {
                    var competitors = CurrentView.Competitors;

                    var selectedCompetitorNumbers = string.IsNullOrWhiteSpace(options.DriverNumbers)
                        ? competitors.Where(x => x.RaceCompetitorId > 0).Select(x => x.CompetitorNumber).ToArray()
                        : options.DriverNumbers.Split(',')
                            .Select(x => x.Trim()).Where(x => !string.IsNullOrWhiteSpace(x))
                            .ToArray();

                    var eventCompetitorIds = competitors
                        .Where(x => selectedCompetitorNumbers.Contains(x.CompetitorNumber))
                        .Select(x => x.EventCompetitorId).ToArray();

                    return await _timingServiceClient.Reports.PrintCompetitorLaptimes(_eventId, eventCompetitorIds, new[] { SessionId }, pdf, copies);
                });
        }

        private async Task PrintPitStopsReport()
        {

            await _printOptionsFlyout
                .Show("Pit Stops", ReportTypeInfo.None, true, null, async (pdf, copies) =>
                {
                    return await _timingServiceClient.Reports.PrintSessionPitStops(new[] { SessionId }, pdf, copies);
                });

        }

        private async Task PrintSessionBestLaptimesReport()
        {

            await _printOptionsFlyout
                .Show("Best Laptimes", ReportTypeInfo.None, true, null, async (pdf, copies) =>
                {
                    return await _timingServiceClient.Reports.PrintSessionBestLaptimes(new[] { SessionId }, pdf, copies);
                });
        }

        private async Task PrintNotifications()
        {

            await _printOptionsFlyout
                .Show("Notifications", ReportTypeInfo.None, true, null, async (pdf, copies) =>
                {
                    return await _timingServiceClient.Reports.PrintNotificationsReport(_eventId, new[] { SessionId }, pdf, copies);
                });
        }

        /// <summary>
        /// The competitor list is captured when the flyout opens. Only rows ticked in the flyout
        /// are printed.
        /// </summary>
        private async Task PrintCompetitorResult()
        {
            if (CurrentView == null)
            {
                return;
            }

            var sessionCompetitors = CurrentView.Competitors.Select(x => new SessionCompetitor { EventCompetitorId = x.EventCompetitorId, Number = x.CompetitorNumber, Name = x.CompetitorName, ClassCode = x.ClassCode, SubClassCode = x.SubClass })
                .ToArray();

            var po = new PrintCompetitorResultOptionsViewModel { SessionCompetitors = sessionCompetitors };

            await _printOptionsFlyout
                .Show("Competitor Result", ReportTypeInfo.None, true, po, async (pdf, copies) =>
                {
                    var eventCompetitorIds = po.Competitors.Where(x => x.Selected).Select(r => r.Item.EventCompetitorId)
                    .ToArray();

                    return await _timingServiceClient.Reports.PrintCompetitorResult(_eventId, eventCompetitorIds, new[] { SessionId }, po.HideSectorTimes, po.SelectedSortOrder, pdf, copies);
                });

        }

        private async Task PrintGrid()
        {
            await PrintGrids(new[] { SessionId });
        }

        /// <summary>
        /// A successful grid print is followed by a check of dependant grids. The result is
        /// returned either way.
        /// </summary>
        private async Task PrintGrids(int[] sessionIds)
        {
            var po = new PrintGridOptionsViewModel(_eventSettings.DefaultGridReportFormat);

            await _printOptionsFlyout
                .Show("Grids", ReportTypeInfo.None, true, po, async (pdf, copies) =>
                {
                    var result = await _timingServiceClient.Reports.PrintGrid(sessionIds, po.SelectedGridFormat.Item, pdf, copies);

                    if (result.Success)
                    {
                        await CheckForDependantGrids();
                    }

                    return result;
                });
        }

        private async Task PrintDriverList()
        {

            await _printOptionsFlyout
                .Show("Driver List", ReportTypeInfo.None, true, null, async (pdf, copies) =>
                {
                    return await _timingServiceClient.Reports.PrintSessionDriverList(new[] { SessionId }, pdf, copies);

                });
        }

        private async Task PrintGridCalculation()
        {

            await _printOptionsFlyout
                .Show("Grid Calculation", ReportTypeInfo.None, true, null, async (pdf, copies) =>
                {
                    return await _timingServiceClient.Reports.PrintGridCalculation(new[] { SessionId }, pdf, copies);
                });
        }

        public void AddComment()
        {
            _sessionCommentFlyout.Show(SessionId);
        }

        /// <summary>
        /// Setting false hides the penalties panel. Setting true does not show it; `ApplyPenalties`
        /// does that.
        /// </summary>
        public bool ShowApplyPenalties
        {
            get => _showApplyPenalties;
            set
            {
                Set(ref _showApplyPenalties, value);

                if (!value)
                {
                    PenaltiesPanel.Hide();
                }
            }
        }

        public void ApplyPenalties()
        {
            PenaltiesPanel.Show();
        }

        /// <summary>
        /// Only the resolution context is disposed here.
        /// </summary>
        public void Dispose()
        {
            _resolutionContext.SafeDispose();
        }
    }
}
