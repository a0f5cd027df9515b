/*
 * Lets the user pick a promoter and a date range and passes them to a search callback supplied by
 * the caller. Show stores the callback, reloads the promoter list, preselects a promoter, sets the
 * dates and opens the flyout. FindEvents runs the callback and closes the flyout once it
 * completes. Choosing a promoter replaces the dates with a range built from that promoter's
 * offsets around today.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using Caliburn.Micro;

namespace ObriNo.UI.Modules.Events.Flyouts
{
    public class SearchBookedEventsFlyoutViewModel : FlyoutBaseViewModel, ISearchBookedEventsFlyoutViewModel
    {
        private readonly ITimingServiceClient _timingServiceClient;

        /// <summary>
        /// Stored by Show and invoked by FindEvents with the promoter id and the from and to dates.
        /// </summary>
        private Func<int, DateTime, DateTime, Task> _searchCallback;

        public SearchBookedEventsFlyoutViewModel(ITimingServiceClient timingServiceClient) : base("SearchForEvents", "Find events") 
        {
            _timingServiceClient = timingServiceClient;
            Promoters = new BindableCollection<PromoterListInfo>();
        }

        /// <summary>
        /// Falls back to the default promoter when the requested id is not in the list. If loading
        /// fails, the exception is swallowed and the previous list is kept. The from and to
        /// arguments are assigned after the promoter is selected, so they override the dates the
        /// SelectedPromoter setter derived.
        /// </summary>
        public async Task Show(int promoterId, DateTime from, DateTime to, Func<int, DateTime, DateTime, Task> searchCallback)
        {
            _searchCallback = searchCallback;
            try
            {
                var response = await _timingServiceClient.GetPromoters();
                if (response.Success)
                {
                    Promoters.Clear();
                    foreach (var promoter in response.Promoters)
                    {
                        Promoters.Add(promoter);
                    }

                    SelectedPromoter = Promoters.FirstOrDefault(p => p.PromoterId == promoterId) ??
                                       Promoters.FirstOrDefault(p => p.IsDefault);
                    // The promoter picker is shown only when there is more than one to choose
                    // from.
                    ShowPromotersPanel = Promoters.Count > 1;
                }
            }
            catch (Exception)
            {
            }
            FromDate = from;
            ToDate = to;
            IsOpen = true;
        }

        public IObservableCollection<PromoterListInfo> Promoters { get; private set; }

        private PromoterListInfo _selectedPromoter;

        public PromoterListInfo SelectedPromoter
        {
            get
            {
                return _selectedPromoter;
            }
            set
            {
                Set(ref _selectedPromoter, value);
                if (value != null)
                {
                    // SearchStartOffset counts days back from today and SearchEndOffset counts
                    // days forward. With offsets 7 and 14, the range runs from a week before today
                    // to two weeks after.
                    FromDate = DateTime.Today.AddDays(value.SearchStartOffset * -1);
                    ToDate = DateTime.Today.AddDays(value.SearchEndOffset);
                }
            }
        }

        private bool _showPromotersPanel;

        public bool ShowPromotersPanel
        {
            get
            {
                return _showPromotersPanel;
            }
            set
            {
                Set(ref _showPromotersPanel, value);
            }
        }

        private DateTime _fromDate;

        public DateTime FromDate
        {
            get
            {
                return _fromDate;
            }
            set
            {
                Set(ref _fromDate, value);
            }
        }

        private DateTime _toDate;

        public DateTime ToDate
        {
            get
            {
                return _toDate;
            }
            set
            {
                Set(ref _toDate, value);
            }
        }

        /// <summary>
        /// If the callback throws, the exception is swallowed before IsOpen is cleared, so the
        /// flyout stays open.
        /// </summary>
        public async Task FindEvents()
        {
            try
            {
                await _searchCallback(SelectedPromoter.PromoterId, FromDate, ToDate);
                IsOpen = false;
            }
            catch (Exception)
            {
            }
        }
    }
}
