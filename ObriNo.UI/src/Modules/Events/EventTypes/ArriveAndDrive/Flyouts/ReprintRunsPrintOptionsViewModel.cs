/*
 * Supplies the print options for reprinting an event's arrive-and-drive runs. Initialize fetches
 * the runs from the timing service and lists them newest first as tickable items labelled with
 * start time and competitor name. IsValid reports whether at least one run is ticked.
 */
using System.Linq;
using System.Threading.Tasks;
using Caliburn.Micro;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.CommonViewModels;
using ObriNo.UI.CommonViews.Flyouts;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;

namespace ObriNo.UI.Modules.Events.EventTypes.ArriveAndDrive.Flyouts
{
    /// <summary>
    /// The print options for reprinting runs: the event's runs, newest first, of which the ticked
    /// ones are printed.
    /// </summary>
    public class ReprintRunsPrintOptionsViewModel : NotifyObject, IPrintOptions
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private readonly int _eventId;

        public ReprintRunsPrintOptionsViewModel(ITimingServiceClient timingServiceClient, int eventId)
        {
            _timingServiceClient = timingServiceClient;
            _eventId = eventId;
            Runs = new BindableCollection<CheckedSelectionItem<RunInfo>>();
        }

        public IObservableCollection<CheckedSelectionItem<RunInfo>> Runs { get; }

        public bool IsValid => Runs.Any(r => r.Selected);

        public async Task Initialize()
        {
            var response = await _timingServiceClient.GetArriveAndDriveRuns(_eventId);
            if (!response.Success)
            {
                // A failed response leaves the current list untouched, and no error is shown.
                return;
            }

            Runs.Clear();
            Runs.AddRange(response.Runs.OrderByDescending(r => r.RunStartTime).Select(r =>
            {
                var item = new CheckedSelectionItem<RunInfo>
                {
                    Id = r.RaceCompetitorId,
                    Name = $"{r.RunStartTime:t} {r.CompetitorName}",
                    Item = r
                };
                // A tick change on any item re-raises IsValid, so anything bound to it updates.
                item.SelectedChanged = _ => NotifyOfPropertyChange(nameof(IsValid));
                return item;
            }));
            // Raised once after the refill, because replacing the items changes IsValid without
            // any tick event.
            NotifyOfPropertyChange(nameof(IsValid));
        }
    }
}
