/*
 * A flyout view model for reordering one session's starting grid. Show records the session id,
 * resets the form and loads the competitors from the timing service. Reorder sends the displayed
 * order and the chosen option (randomize, reverse or championship order) to the service, and
 * UpdateGrid puts the proposed order it returns on screen. Apply sends the displayed order to be
 * saved and closes the flyout when that succeeds. All of these share _sessionId and
 * _sessionCompetitors, so Show must run before Reorder or Apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.UI.CommonViewModels;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Command.SessionGrids;
using ObriNoService.Contracts.Dto;
using Caliburn.Micro;
using MahApps.Metro.Controls;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public class ReorderGridFlyoutViewModel : FlyoutBaseViewModel, IReorderGridFlyoutViewModel
    {
        /// <summary>
        /// Its order is the grid order: Reorder and Apply both send it to the service in this
        /// sequence.
        /// </summary>
        private readonly BindableCollection<SessionCompetitorViewModel> _sessionCompetitors;
        /// <summary>
        /// A multi-select view over the same collection, so a rebuild of the list shows up in the
        /// view.
        /// </summary>
        private readonly MultiSelectCollectionView<SessionCompetitorViewModel> _sessionCompetitorsList;
        private readonly ILogger _logger;
        private readonly ITimingServiceClient _timingServiceClient;

        /// <summary>
        /// Set only by Show and read by every service call.
        /// </summary>
        private int _sessionId;
        private SelectionItem _selectedOption;
        private string _error;
        private bool _enableReorder;
        private bool _splitGridByClass;

        /// <summary>
        /// Reorder picks a call by comparing these Ids with SelectedOption.Id, so an option counts
        /// as long as its Id matches.
        /// </summary>
        private static readonly SelectionItem _randomizeOption = new SelectionItem() { Id = 1, Name = "Randomize" };
        private static readonly SelectionItem _reverseOption = new SelectionItem() { Id = 2, Name = "Reverse" };
        private static readonly SelectionItem _champOrderOption = new SelectionItem() { Id = 3, Name = "Championship Order" };

        public ReorderGridFlyoutViewModel(ITimingServiceClient timingServiceClient, ILogger logger) : base("ReorderGrid", "Reorder Grid", Position.Left)
        {
            _timingServiceClient = timingServiceClient;
            _logger = logger;
            this._sessionCompetitors = new BindableCollection<SessionCompetitorViewModel>();
            this._sessionCompetitorsList = new MultiSelectCollectionView<SessionCompetitorViewModel>(this._sessionCompetitors);
            this.Options = new BindableCollection<SelectionItem>(new[] { _randomizeOption, _reverseOption, _champOrderOption });
        }

        public IMultiSelectCollectionView SessionCompetitors => _sessionCompetitorsList;
        
        public IObservableCollection<SelectionItem> Options { get; }
        
        public SelectionItem SelectedOption { get => _selectedOption; set => Set(ref _selectedOption, value); }


        /// <summary>
        /// Groups competitors by ClassCode, so two in class "A" and one in "B" give two groups and
        /// true. Being computed, it changes only when UpdateCompetitorList raises a notification
        /// for it.
        /// </summary>
        public bool IsMultiClass => _sessionCompetitors.ToLookup(x => x.ClassCode).Count() > 1;

        public bool SplitGridByClass { get => _splitGridByClass; set => Set(ref _splitGridByClass, value); }

        public string Error { get => _error; set => Set(ref _error, value); }

        /// <summary>
        /// The state is reset and the flyout opened before the await, so it shows at once and the
        /// list fills in once loading ends.
        /// </summary>
        public async Task Show(int eventId, int sessionId)
        {
            _sessionId = sessionId;
            SelectedOption = Options[0];
            Error = null;
            IsOpen = true;
            EnableReorder = true;

            await LoadSessionCompetitors();
        }

        private async Task LoadSessionCompetitors()
        {
            var args = await _timingServiceClient
                .GetSessionCompetitors(_sessionId);

            // On failure the previous list is cleared, so a reopened flyout never shows another
            // session's competitors.
            if (args.Success)
            {
                _logger.Info("Refreshing competitors");
                // The checkbox starts from the session's stored setting, and Reorder passes on
                // whatever the user sets afterwards.
                SplitGridByClass = args.SplitGridByClass;
                UpdateCompetitorList(args.SessionCompetitors);
            }
            else
            {
                UpdateCompetitorList(new SessionCompetitorInfo[0]);
                Error = "Loading competitors failed";
            }
        }

        /// <summary>
        /// Rebuilds the list from scratch, drops entries flagged IsKart and sorts by GridPosition
        /// ascending, so positions 2, 0, 1 become 0, 1, 2. Karts are then never part of what
        /// Reorder or Apply send.
        /// </summary>
        private void UpdateCompetitorList(SessionCompetitorInfo[] sessionCompetitors)
        {
            _sessionCompetitors.Clear();

            var competitors = sessionCompetitors
                .Where(c => !c.IsKart)
                .OrderBy(x => x.GridPosition);

            _sessionCompetitors.AddRange(competitors.Select(c => new SessionCompetitorViewModel(c)));
            // Needed because IsMultiClass is computed from the collection and raises no change of
            // its own.
            NotifyOfPropertyChange(nameof(IsMultiClass));
        }

        public bool EnableReorder
        {
            get => _enableReorder;
            set => Set(ref _enableReorder, value);
        }

        /// <summary>
        /// Reorder is disabled while the request runs, and the finally block turns it back on even
        /// after an exception. If SelectedOption matches no option, no call is made. A null
        /// SelectedOption throws here and the catch shows the message.
        /// </summary>
        public async Task Reorder()
        {
            EnableReorder = false;
            try
            {
                // Taken from the displayed list, so a second reorder builds on the first even
                // before Apply.
                var competitors = _sessionCompetitors.Select(c => c.Competitor).ToArray();
                if(SelectedOption.Id == _randomizeOption.Id)
                {
                    await UpdateGrid(async () => await _timingServiceClient.SessionGrids.RandomizeGrid(_sessionId, competitors, SplitGridByClass));
                }
                else if (SelectedOption.Id == _reverseOption.Id)
                {
                    await UpdateGrid(async () => await _timingServiceClient.SessionGrids.ReverseGrid(_sessionId, competitors, SplitGridByClass));
                }
                else if (SelectedOption.Id == _champOrderOption.Id)
                {
                    await UpdateGrid(async () => await _timingServiceClient.SessionGrids.SetGridInChampOrder(_sessionId, competitors, SplitGridByClass));
                }
            }
            catch (Exception e)
            {
                Error = $"Reorder failed: {e.Message}";
            }
            finally
            {
                EnableReorder = true;
            }
        }

        /// <summary>
        /// Clears the old error first. On success the returned order replaces the list, again
        /// without karts and sorted by GridPosition. On failure the list stays as it was and the
        /// service's message is shown. Exceptions from processor reach the catch in Reorder.
        /// </summary>
        public async Task UpdateGrid(Func<Task<IUpdateSessionGridResult>> processor)
        {
            this.Error = null; 
            var response = await processor();
            if (response.Success)
            {
                UpdateCompetitorList(response.SessionCompetitors);
            }
            else
            {
                this.Error = response.Error;
            }
        }

        /// <summary>
        /// Sends the displayed order as the final grid. The flyout closes only when the service
        /// reports success. A failure result or an exception leaves it open with the message in
        /// Error.
        /// </summary>
        public async Task Apply()
        {
            try
            {
                // An empty list is one that failed to load; the service would remove every
                // competitor missing from it.
                if (_sessionCompetitors.Count == 0)
                {
                    return;
                }
                var competitors = _sessionCompetitors.Select(c => c.Competitor).ToArray();
                var response = await _timingServiceClient.SessionGrids.ApplyGridChange(_sessionId, competitors);
                if (response.Success)
                {
                    IsOpen = false;
                }
                else
                {
                    Error = response.Error;
                }
            }
            catch (Exception e)
            {
                Error = e.Message;
            }
        }
    }
}
