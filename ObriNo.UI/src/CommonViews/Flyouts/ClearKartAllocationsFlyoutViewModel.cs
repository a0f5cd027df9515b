/*
 * Backs a left-side flyout that lists competitors with existing kart allocations in a session,
 * lets the user uncheck any of them and then clears the allocations of those still checked. Show
 * rebuilds Competitors from the caller's tuples, all checked, and opens the flyout.
 * RemoveAllocations sends the checked ids with the stored event and session to the timing service,
 * closing on success or showing the error in Message. Cancel closes without changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.CommonViewModels;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using Caliburn.Micro;
using MahApps.Metro.Controls;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public class ClearKartAllocationsFlyoutViewModel : FlyoutBaseViewModel, IClearKartAllocationsFlyoutViewModel
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private int _eventId;
        private string _message;
        private int _sessionId;

        public ClearKartAllocationsFlyoutViewModel(ITimingServiceClient timingServiceClient) : base("ClearKartAllocations",
                                                                                                    "Clear kart allocations",
                                                                                                    Position.Left)
        {
            _timingServiceClient = timingServiceClient;

            Competitors = new BindableCollection<CheckedSelectionItem<CompetitorAllocationViewModel>>();
        }

        public IObservableCollection<CheckedSelectionItem<CompetitorAllocationViewModel>> Competitors { get; }

        public string Message
        {
            get => _message;
            set => Set(ref _message,
                       value);
        }

        public void Show(int eventId,
                         int sessionId,
                         IEnumerable<Tuple<int, string, string[]>> existingAllocations)
        {
            _eventId = eventId;
            _sessionId = sessionId;
            Message = null;
            // The list is rebuilt on every Show, so entries from an earlier opening never mix with
            // the current ones.
            Competitors.Clear();

            // Each tuple is read as race competitor id, competitor name and kart numbers. The id
            // goes both to the selection item's Id, which RemoveAllocations sends, and to the
            // row's RaceCompetitorId. The kart numbers are joined with commas for display, so {
            // "12", "7" } becomes "12,7". Every row starts checked, so the default action clears
            // all listed allocations.
            Competitors.AddRange(existingAllocations.Select(x => new CheckedSelectionItem<CompetitorAllocationViewModel>
                                                                 {
                                                                     Id = x.Item1,
                                                                     Name = x.Item2,
                                                                     Item = new CompetitorAllocationViewModel
                                                                            {
                                                                                RaceCompetitorId =
                                                                                    x.Item1,
                                                                                CompetitorName =
                                                                                    x.Item2,
                                                                                KartNumbers =
                                                                                    string.Join(
                                                                                                ",",
                                                                                                x.Item3)
                                                                            },
                                                                     Selected = true
                                                                 }));

            IsOpen = true;
        }

        public async Task RemoveAllocations()
        {
            try
            {
                Message = null;

                // Only checked rows are sent; if the user unchecks all of them, an empty id array
                // is passed to the service.
                var response = await _timingServiceClient.ClearAllocatedKarts(_eventId,
                                                                              _sessionId,
                                                                              Competitors
                                                                                 .Where(c => c.Selected).Select(c => c.Id)
                                                                                 .ToArray());

                if (response.Success)
                {
                    IsOpen = false;
                }
                else
                {
                    // On failure the flyout stays open with the service's error text.
                    Message = response.Error;
                }
            }
            catch (Exception e)
            {
                Message = e.Message;
            }
        }

        public void Cancel()
        {
            IsOpen = false;
        }

        /// <summary>
        /// Display row for one competitor's allocation. Its properties are plain auto-properties
        /// filled once in Show, so later changes to them raise no change notification.
        /// </summary>
        public class CompetitorAllocationViewModel : NotifyObject
        {
            public int RaceCompetitorId { get; set; }
            public string CompetitorName { get; set; }
            public string KartNumbers { get; set; }
        }
    }
}
