/*
 * Prints heat grids for the current event in one of two ways, chosen by the options. With full
 * grids requested, it fetches the event's session list, picks the matching race sessions and
 * prints their grids in the selected format. Otherwise it hands the event, group and copies
 * straight to the reports service's heat-grid call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Modules.Events;
using ObriNoService.Contracts.Command.Reports;
using ObriNoService.Contracts.Dto;
using GongSolutions.Wpf.DragDrop;

namespace ObriNo.UI.CommonViews.TimingScreens
{
    public partial class TimingSessionViewModel : ScreenEx, IDropTarget, IDragSource, IDisposable
    {
        /// <summary>
        /// UpdateViewState compares _selectedView against None, Result and Overview to decide
        /// whether a status update may switch the visible view.
        /// </summary>
        private enum SelectedView
        {
            None,
            Grid,
            Result,
            Laps,
            Overview
        }

        private async Task<PrintCommandResponse> PrintHeatGridsWithOptions(HeatGridsPrintOptionsViewModel options, ReportOutput pdf, IEnumerable<Tuple<string, int>> copies)
        {
            // Stays null when the session list call fails, so callers get null instead of a
            // response.
            PrintCommandResponse result = null;
            if (options.PrintFullGrids)
            {
                var response = await _timingServiceClient.GetEventSessionList(_eventId);
                if (response.Success)
                {
                    // With no GroupId every race session with type code "H" is included. With a
                    // group set, only sessions whose GroupIds contain it are included, and
                    // sessions with null GroupIds are skipped.
                    int[] sessionIds = response.Sessions
                        .Where(s => s.Type == SessionListTypeInfo.Race
                                    && s.SessionTypeCode == "H"
                                    && (!options.GroupId.HasValue || s.GroupIds != null && s.GroupIds.Contains(options.GroupId.Value)))
                        .Select(s => s.Id)
                        .ToArray();

                    result = await _timingServiceClient.Reports.PrintGrid(sessionIds, options.SelectedGridFormat.Item, pdf, copies);
                }
            }
            else
            {
                result = await _timingServiceClient.Reports.PrintHeatGrids(_eventId,
                    options.GroupId,
                    null,
                    pdf,
                    copies,
                    options.PrintAllHeats, true);
            }

            return result;
        }
    }
}
