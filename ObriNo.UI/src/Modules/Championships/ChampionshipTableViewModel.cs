/*
 * Presents one championship's points table as a grid whose columns are built at run time from the
 * table the timing service returns, and sends each cell edit back to that service. Initialize
 * stores the championship id, loads the table and then subscribes to the service's
 * championship-updated stream, so later server changes reload the grid on the dispatcher.
 * ReloadTable fetches the table and CreateTable turns the cached copy into property descriptors
 * plus one row per competitor. The edit handlers apply a value locally, call the service and put
 * the old value back if the call fails or throws. Activation registers the four flyouts with the
 * messenger and deactivation unregisters them, clears the rows and drops the update subscription.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ObriNo.Core;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.UI.CommonViews.Flyouts;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Messages;
using ObriNo.UI.Modules.Championships.Flyouts;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;

namespace ObriNo.UI.Modules.Championships
{
    public class ChampionshipTableViewModel : ScreenEx
    {
        #region Fields

        private readonly ITimingServiceClient _timingServiceClient;
        private readonly IMessenger _messenger;
        private readonly ILogger _logger;
        private readonly IEditChampionshipFlyoutViewModel _editChampionshipFlyout;
        private readonly ICopyChampionshipFlyoutViewModel _copyChampionshipFlyout;
        private int _championshipId;
        private string _championshipName;
        private List<PropertyDescriptor> _columnMap;
        private bool _showProcessingOverlay;
        private bool _updatingGrids;
        private string _errorMessage;
        /// <summary>
        /// Rows bound to the grid; replaced wholesale by each CreateTable run and set to null while
        /// a new championship is being initialized.
        /// </summary>
        private DynamicItemCollection<CompetitorChampScoresViewModel> _competitors;
        private readonly IPrintOptionsFlyoutViewModel _printOptionsFlyout;
        private readonly IImportCompetitorsFlyoutViewModel _importCompetitorsFlyout;
        private readonly IDispatcherScheduler _dispatcherScheduler;
        /// <summary>
        /// The four flyouts, held together so activation and deactivation can register and
        /// unregister them in one pass over the same set.
        /// </summary>
        private readonly IFlyoutBaseViewModel[] _flyouts;

        #endregion

        public ChampionshipTableViewModel(
            ITimingServiceClient timingServiceClient,
            IMessenger messenger,
            ILogger logger,
            IEditChampionshipFlyoutViewModel editChampionshipFlyout,
            ICopyChampionshipFlyoutViewModel copyChampionshipFlyout,
            IPrintOptionsFlyoutViewModel printOptionsFlyout,
            IImportCompetitorsFlyoutViewModel importCompetitorsFlyout,
            IDispatcherScheduler dispatcherScheduler)
        {
            _timingServiceClient = timingServiceClient;
            _messenger = messenger;
            _logger = logger;
            _editChampionshipFlyout = editChampionshipFlyout;
            _copyChampionshipFlyout = copyChampionshipFlyout;
            _printOptionsFlyout = printOptionsFlyout;
            _importCompetitorsFlyout = importCompetitorsFlyout;
            _dispatcherScheduler = dispatcherScheduler;

            // Excel export hands back a file path that this machine's shell opens, and the command
            // is offered only when the client reports IsLocal.
            ShowExportToExcel = _timingServiceClient.IsLocal;

            _flyouts = new IFlyoutBaseViewModel[] { _printOptionsFlyout, _editChampionshipFlyout, _copyChampionshipFlyout, _importCompetitorsFlyout };
        }

        #region Properties

        /// <summary>
        /// Session codes that get their own fixed per-round columns; the same codes are passed by
        /// the heat, pre-final and final edit handlers. Merged sessions with any other code get a
        /// column of their own in CreateTable.
        /// </summary>
        private static readonly string[] _standardSessionTypeCodes = { "H", "PF", "F" };

        public DynamicItemCollection<CompetitorChampScoresViewModel> Competitors
        {
            get => _competitors;
            private set => Set(ref _competitors, value);
        }

        public string ChampionshipName
        {
            get => _championshipName;
            set => Set(ref _championshipName, value);
        }

        public bool ShowProcessingOverlay
        {
            get => _showProcessingOverlay;
            set => Set(ref _showProcessingOverlay, value);
        }

        public bool UpdatingGrids
        {
            get => _updatingGrids;
            set => Set(ref _updatingGrids, value);
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            set => Set(ref _errorMessage, value);
        }

        private bool _hasChanges;
        /// <summary>
        /// Whether the table has flagged reload requirement.
        /// </summary>
        public bool HasChanges
        {
            get => _hasChanges;
            set
            {
                // ShowReload mirrors HasChanges, so it is notified only when Set reports that the
                // flag actually changed.
                if (Set(ref _hasChanges, value))
                    NotifyOfPropertyChange(nameof(ShowReload));
            }
        }

        /// <summary>
        /// Whether the reload button should be shown.
        /// </summary>
        public bool ShowReload => HasChanges;

        /// <summary>
        /// Reloads the table.
        /// </summary>
        public async Task Reload()
        {
            await ReloadTable();
        }

        public async Task ImportCompetitors()
        {
            // The flyout receives only the championship id; the table is not reloaded here and
            // refreshes only if an update event arrives for this championship.
            await _importCompetitorsFlyout.Show(_championshipId);
        }

        #endregion

        #region Override Methods

        protected override void OnActivate()
        {
            base.OnActivate();

            // Registration happens on every activation and is undone in OnDeactivate, so each
            // activation is matched by one unregister.
            _flyouts.ForEach(vm => _messenger.Send(new RegisterFlyout { FlyoutViewModel = vm }));
        }

        protected override void OnDeactivate(bool close)
        {
            base.OnDeactivate(close);

            // Null-conditional because deactivation can happen before any table has been built.
            _competitors?.Clear();

            _flyouts.ForEach(vm => _messenger.Send(new UnregisterFlyout { FlyoutViewModel = vm }));

            // After deactivation no update events reach this screen until Initialize subscribes
            // again.
            _champChangedSubscription.SafeDispose();
        }

        #endregion

        #region Initialisation Methods

        /// <summary>
        /// Subscription to server-side updates for the current championship; replaced on each
        /// Initialize and disposed on deactivate.
        /// </summary>
        private IDisposable _champChangedSubscription;

        public async Task Initialize(int championshipId, string championshipName)
        {
            // Drops the previous championship's subscription first, so events for the old id
            // cannot trigger reloads while the new one loads.
            _champChangedSubscription.SafeDispose();

            _championshipId = championshipId;
            ChampionshipName = championshipName;

            // Clears the cached table, rows and upload error so a failed first load does not leave
            // the previous championship on screen.
            _currentTable = null;
            Competitors = null;
            ErrorMessage = null;

            // Load up the data and event handlers

            try
            {
                // Load failures are swallowed here, and the update subscription below is still
                // created, so a later server change can fill the table.
                await ReloadTable();
            }
            catch (Exception e)
            {
                // Just incase service is busy and method times out, don't show error message.
            }

            // The filter reads the _championshipId field each time an event arrives, and ObserveOn
            // moves the reload onto the dispatcher before the overlay flags are set.
            _champChangedSubscription =
                _timingServiceClient.ChampionshipUpdated
                    .Where(c => c.ChampionshipId == _championshipId)
                    .ObserveOn(_dispatcherScheduler)
                    .Subscribe(async x =>
                    {
                        await ReloadTable();
                    });
        }

        /// <summary>
        /// Fetches the table for the current id and current ShowAllCompetitors setting, caches it
        /// in _currentTable and rebuilds the grid. It raises the busy flags for the duration. Only
        /// a successful response replaces the cache, so a failed fetch leaves the previous table in
        /// place.
        /// </summary>
        private async Task ReloadTable()
        {
            ShowProcessingOverlay = true;
            UpdatingGrids = true;

            try
            {
                // ShowAllCompetitors is passed to the service, so changing that option needs a new
                // fetch rather than a local rebuild.
                var response = await _timingServiceClient.GetChampionshipTable(_championshipId, ShowAllCompetitors).ConfigureAwait(false);
                if (response.Success)
                {
                    _currentTable = response.Table;
                    await CreateTable(_currentTable);
                }
            }
            catch (Exception ex)
            {
                // Just incase service is busy and method times out, don't show error message.
            }
            finally
            {
                ShowProcessingOverlay = false;
                UpdatingGrids = false;
                // The reload flag is cleared even when the fetch failed, because any pending
                // changes have now been requested again.
                HasChanges = false;
            }
        }

        /// <summary>
        /// Builds the grid columns in display order: fixed identity columns, score columns for each
        /// round, bonus-point columns, then the totals, tiebreak and optional owner-driver columns.
        /// It then wraps each competitor's scores in a row view model bound to that column list.
        /// Editable columns forward writes to the matching handler, and read-only columns get empty
        /// setters.
        /// </summary>
        private async Task CreateTable(ChampionshipTableInfo table)
        {
            try
            {
                // The whole build, including assigning Competitors, runs inside Task.Run; an
                // exception anywhere in it, such as a null table, is caught below and leaves
                // Competitors unchanged.
                await Task.Run(() =>
                {
                    var columnMap = new List<PropertyDescriptor>
                    {
                        new CustomPropertyDescriptor<CompetitorChampScoresViewModel, int>("Pos",
                            s => s.Position, (s, val) => {}, readOnly: true)
                    };

                    // The competitor-number column appears only when the table asks for it, so
                    // column positions after Pos shift by one between championships.
                    if (table.ShowDriverNumber)
                    {
                        columnMap.Add(new CustomPropertyDescriptor<CompetitorChampScoresViewModel, string>("No",
                            s => s.CompetitorNumber, (s, val) => { }, readOnly: true));
                    }

                    columnMap.Add(new CustomPropertyDescriptor<CompetitorChampScoresViewModel, string>("SC",
                        s => s.SubClass, (s, val) => { }, readOnly: true));

                    columnMap.Add(new CustomPropertyDescriptor<CompetitorChampScoresViewModel, string>("Name",
                        t => t.CompetitorName, (t, val) => { }, readOnly: true));

                    // Highest round number that has at least one scored result, or 0 when nothing
                    // is scored yet; the compressed view uses it to keep only the latest scored
                    // round expanded.
                    var numberOfRounds = table.Scores
                        .SelectMany(x => x.Scores)
                        .Where(x => x.Score.HasValue)
                        .Select(x => x.RoundNumber)
                        .OrderByDescending(x => x)
                        .FirstOrDefault();

                    // Example with NumberOfRounds 4, scores through round 2 and compressed view
                    // on: R1, R3 and R4 become single read-only round columns, while R2 expands
                    // into its heat, pre-final and final columns. With nothing scored,
                    // numberOfRounds is 0, so every round is collapsed.
                    for (short r = 1; r <= table.NumberOfRounds; r++)
                    {
                        // The loop variable is copied so that each getter and setter lambda keeps
                        // its own round number; a lambda that captured r itself would see the
                        // value it holds after the loop ends.
                        var r1 = r;
                        // CombineRoundScores always shows one column per round, editable through
                        // the round-score handler unless the compressed view makes it read-only.
                        if (table.CombineRoundScores || (ShowCompressedView && r != numberOfRounds))
                        {
                            columnMap.Add(new CustomPropertyDescriptor<CompetitorChampScoresViewModel, ScoreInfoViewModel>($"R{r1}",
                                s => s.GetRoundScore(r1), async (s, val) => await OnScoreChanged(s, r1, val.Value), readOnly: ShowCompressedView));
                        }
                        else
                        {
                            // Example: HeatsPerRound 2, PreFinalsPerRound 1 and FinalsPerRound 1
                            // give round 3 the columns R3H1, R3H2, R3PF1 and R3F1, in that order.
                            for (short h = 1; h <= table.HeatsPerRound; h++)
                            {
                                var h1 = h;

                                columnMap.Add(new CustomPropertyDescriptor<CompetitorChampScoresViewModel, ScoreInfoViewModel>($"R{r1}H{h1}",
                                    s => s.GetHeatScore(r1, h1), async (s, val) => await OnHeatScoreChanged(s, r1, h1, val.Value)));
                            }

                            for (short pf = 1; pf <= table.PreFinalsPerRound; pf++)
                            {
                                var pf1 = pf;
                                columnMap.Add(new CustomPropertyDescriptor<CompetitorChampScoresViewModel, ScoreInfoViewModel>($"R{r1}PF{pf1}",
                                    s => s.GetPreFinalScore(r1, pf1), async (s, val) => await OnPreFinalScoreChanged(s, r1, pf1, val.Value)));
                            }

                            for (short f = 1; f <= table.FinalsPerRound; f++)
                            {
                                var f1 = f;
                                columnMap.Add(new CustomPropertyDescriptor<CompetitorChampScoresViewModel, ScoreInfoViewModel>($"R{r1}F{f1}",
                                    s => s.GetFinalScore(r1, f1), async (s, val) => await OnFinalScoreChanged(s, r1, f1, val.Value)));
                            }

                            // Adds one column per distinct non-standard session code that has a
                            // merged score (MergeId above 0) in this round; these columns always
                            // read and write session number 1.
                            foreach (var ms in table.Scores.SelectMany(s => s.Scores).Where(s => s.MergeId > 0 && s.RoundNumber == r1 && !_standardSessionTypeCodes.Contains(s.SessionTypeCode)).Select(s => s.SessionTypeCode).Distinct())
                            {
                                columnMap.Add(new CustomPropertyDescriptor<CompetitorChampScoresViewModel, ScoreInfoViewModel>($"R{r1}{ms}",
                                    s => s.GetScore(ms, r1, 1), async (s, val) => await OnRaceScoreChanged(s, ms, r1, 1, val.Value)));
                            }
                        }
                    }

                    // One read-only bonus-points column per entry in BonusRounds, named after the
                    // round value it holds.
                    foreach (var br in table.BonusRounds)
                    {
                        columnMap.Add(new CustomPropertyDescriptor<CompetitorChampScoresViewModel, int?>($"R{br} BP",
                            s => s.GetBonusPoints(br), (s, val) => { }, readOnly: true));
                    }

                    // Penalty and Tiebreak are the only editable columns outside the round scores;
                    // Total and To Count are read-only.
                    columnMap.Add(new CustomPropertyDescriptor<CompetitorChampScoresViewModel, double?>("Penalty",
                        s => s.Penalty, async (s, val) => await OnPenaltyChanged(s, val)));
                    columnMap.Add(new CustomPropertyDescriptor<CompetitorChampScoresViewModel, double>("Total",
                        s => s.Total, (s, val) => { }, readOnly: true));
                    columnMap.Add(new CustomPropertyDescriptor<CompetitorChampScoresViewModel, double>("To Count",
                        s => s.ToCount, (s, val) => { }, readOnly: true));
                    columnMap.Add(new CustomPropertyDescriptor<CompetitorChampScoresViewModel, short?>("Tiebreak",
                        s => s.Tiebreak, async (s, val) => await OnTiebreakChanged(s, val)));

                    if (table.IsOwnerDriver)
                    {
                        columnMap.Add(new CustomPropertyDescriptor<CompetitorChampScoresViewModel, string>("Chassis",
                            s => s.Chassis, (s, val) => { }, readOnly: true));
                        columnMap.Add(new CustomPropertyDescriptor<CompetitorChampScoresViewModel, string>("Engine",
                            s => s.Engine, (s, val) => { }, readOnly: true));
                        columnMap.Add(new CustomPropertyDescriptor<CompetitorChampScoresViewModel, string>("Team",
                            s => s.Team, (s, val) => { }, readOnly: true));
                    }

                    // The collection and every row share the same columnMap instance, so rows can
                    // resolve the dynamic columns through it.
                    var comps = new DynamicItemCollection<CompetitorChampScoresViewModel>(columnMap);
                    // Each row gets a callback that sends must-count changes to the service under
                    // that row's competitor id.
                    comps.AddRange(table.Scores.Select(cs => new CompetitorChampScoresViewModel(cs, columnMap,
                        async info => await OnScoreChanged(cs.CompetitorId, info))));

                    _columnMap = columnMap;

                    Competitors = comps;
                });
            }
            catch (Exception ex)
            {
            }
        }

        #endregion

        /// <summary>
        /// Edits a combined round score optimistically: the new value is shown at once and reverted
        /// to the previous one if the service rejects it or the call throws. HasChanges is set in
        /// every case, which offers a reload to pull the recalculated totals.
        /// </summary>
        private async Task OnScoreChanged(CompetitorChampScoresViewModel vm, short roundNumber, double? val)
        {
            // Captured before the local update so the revert has the value the grid showed before
            // the edit.
            var currentValue = vm.GetRoundScore(roundNumber).Value;

            try
            {
                vm.SetRoundScore(roundNumber, val);
                var response = await _timingServiceClient.SetChampionshipTableRoundScore(_championshipId, vm.CompetitorId, roundNumber, val);
                if (!response.Success)
                {
                    vm.SetRoundScore(roundNumber, currentValue);
                }
            }
            catch (Exception ex)
            {
                vm.SetRoundScore(roundNumber, currentValue);
            }

            HasChanges = true;
        }

        /// <summary>
        /// Sends a competitor's must-count flag for one race, identified by session code, round and
        /// session number. No local value is reverted on failure, and HasChanges is raised whether
        /// or not the call succeeded.
        /// </summary>
        private async Task OnScoreChanged(int competitorId, ChampionshipScoreInfo info)
        {
            var successful = false;

            try
            {
                var response =
                    await _timingServiceClient.SetChampionshipRaceMustCount(_championshipId, competitorId,
                        info.SessionTypeCode, info.RoundNumber, info.SessionTypeNumber, info.MustCount);
                successful = response.Success;
            }
            catch (Exception ex)
            {
            }

            HasChanges = true;
        }

        private async Task OnHeatScoreChanged(CompetitorChampScoresViewModel vm, short roundNumber, short heatNumber,
            double? val)
        {
            // Heats use session code "H"; the pre-final and final wrappers below use "PF" and "F"
            // with the same shared path.
            await OnRaceScoreChanged(vm, "H", roundNumber, heatNumber, val);
        }

        private async Task OnPreFinalScoreChanged(CompetitorChampScoresViewModel vm, short roundNumber,
            short preFinalNumber, double? val)
        {
            await OnRaceScoreChanged(vm, "PF", roundNumber, preFinalNumber, val);
        }

        private async Task OnFinalScoreChanged(CompetitorChampScoresViewModel vm, short roundNumber, short finalNumber,
            double? val)
        {
            await OnRaceScoreChanged(vm, "F", roundNumber, finalNumber, val);
        }

        /// <summary>
        /// Common write path for per-race scores, keyed by session code, round and session number.
        /// It follows the same apply, send, revert-on-failure pattern as the round-score edit and
        /// raises HasChanges on every outcome.
        /// </summary>
        protected async Task OnRaceScoreChanged(CompetitorChampScoresViewModel vm, string sessionTypeCode,
            short roundNumber, short sessionTypeNumber, double? val)
        {
            var currentValue = vm.GetScore(sessionTypeCode, roundNumber, sessionTypeNumber).Value;

            try
            {
                vm.SetScore(sessionTypeCode, roundNumber, sessionTypeNumber, val);
                var response = await _timingServiceClient.SetChampionshipTableRaceScore(_championshipId, vm.CompetitorId,
                    sessionTypeCode, roundNumber, sessionTypeNumber, val);
                if (!response.Success)
                {
                    vm.SetScore(sessionTypeCode, roundNumber, sessionTypeNumber, currentValue);
                }
            }
            catch (Exception ex)
            {
                vm.SetScore(sessionTypeCode, roundNumber, sessionTypeNumber, currentValue);
            }

            HasChanges = true;
        }

        /// <summary>
        /// Unlike the score handlers, the tiebreak and penalty edits raise HasChanges only after
        /// the service accepts the value.
        /// </summary>
        private async Task OnTiebreakChanged(CompetitorChampScoresViewModel vm, short? val)
        {
            var original = vm.Tiebreak;
            // A cleared tiebreak cell arrives as null and is stored and sent as 0.
            var value = val.GetValueOrDefault();

            try
            {
                vm.Tiebreak = value;
                var response = await _timingServiceClient.SetChampionshipScoreTiebreak(_championshipId, vm.CompetitorId, value);
                if (response.Success)
                    HasChanges = true;
                else
                    vm.Tiebreak = original;
            }
            catch (Exception ex)
            {
                vm.Tiebreak = original;
            }
        }

        private async Task OnPenaltyChanged(CompetitorChampScoresViewModel vm, double? val)
        {
            var original = vm.Penalty;

            try
            {
                // A null penalty is passed to the service unchanged, so clearing the cell sends
                // null rather than zero.
                vm.Penalty = val;
                var response = await _timingServiceClient.SetChampionshipScorePenalty(_championshipId, vm.CompetitorId, val);
                if (response.Success)
                    HasChanges = true;
                else
                    vm.Penalty = original;
            }
            catch (Exception ex)
            {
                vm.Penalty = original;
            }
        }

        #region Menu Commands

        /// <summary>
        /// Last table the service returned successfully; the compressed-view toggle rebuilds from
        /// it without fetching again.
        /// </summary>
        private ChampionshipTableInfo _currentTable;

        private bool _showCompressedView;

        public bool ShowCompressedView
        {
            get => _showCompressedView;
            set
            {
                // The rebuild below runs even when the value did not change, since the result of
                // Set is not checked.
                Set(ref _showCompressedView, value, nameof(ShowCompressedView));

                // Started without awaiting; NotAwaited receives the logger for the task it is
                // handed.
                RefreshTable().NotAwaited(_logger);
            }
        }

        /// <summary>
        /// Rebuilds the grid from the cached table while showing the busy overlay. With no cached
        /// table, as before the first successful load, the build fails inside CreateTable and the
        /// current rows stay.
        /// </summary>
        private async Task RefreshTable()
        {
            ShowProcessingOverlay = true;
            UpdatingGrids = true;

            try
            {
                await CreateTable(_currentTable);
            }
            catch (Exception ex)
            {
                
            }
            finally
            {
                ShowProcessingOverlay = false;
                UpdatingGrids = false;
            }
        }

        private bool _showAllCompetitors;

        public bool ShowAllCompetitors
        {
            get => _showAllCompetitors;
            set
            {
                Set(ref _showAllCompetitors, value, nameof(ShowAllCompetitors));

                // Started without awaiting, and unlike the compressed toggle it goes back to the
                // service because the competitor filter is applied there.
                ReloadTable().NotAwaited(_logger);
            }
        }

        /// <summary>
        /// Opens the edit flyout for the current championship; any exception from showing it is
        /// swallowed.
        /// </summary>
        public async Task EditChamp()
        {
            try
            {
                await _editChampionshipFlyout.Show(_championshipId);
            }
            catch (Exception ex)
            {
                
            }
        }

        public async Task CopyChamp()
        {
            try
            {
                await _copyChampionshipFlyout.Show(_championshipId);
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// The print options view model is created here and shared with the callback, so the print
        /// call reads the Compressed choice as it stands when the user confirms, not when the
        /// flyout opens.
        /// </summary>
        public async Task PrintTable()
        {
            try
            {
                var vm = new ChampionshipPrintOptionsViewModel();

                await _printOptionsFlyout.Show("Championship Table", ReportTypeInfo.Unspecified, true, vm, async (pdf, copies) =>
                {
                    // Returns the report service's response to the flyout; pdf and copies come
                    // from the flyout when it invokes the callback.
                    return await _timingServiceClient.Reports.PrintChampionshipTable(_championshipId, vm.Compressed, pdf, copies);
                });
            }
            catch (Exception ex)
            {

            }
        }

        private bool _showExportToExcel;

        public bool ShowExportToExcel
        {
            get => _showExportToExcel;
            set => Set(ref _showExportToExcel, value);
        }

        public async Task ExportToExcel()
        {
            try
            {
                // The export follows the on-screen compressed setting, not the print flyout's
                // option.
                var resp = await _timingServiceClient.ExportChampionshipTableToExcel(_championshipId, ShowCompressedView);
                // The file is opened only when the call succeeds and returns a non-blank path;
                // anything else does nothing.
                if (resp.Success && !string.IsNullOrWhiteSpace(resp.FilePath))
                    Process.Start(new ProcessStartInfo(resp.FilePath) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
            }
        }

        public async Task UploadToWeb()
        {
            ShowProcessingOverlay = true;
            UpdatingGrids = true;

            try
            {
                var response = await _timingServiceClient.UploadChampionshipTable(_championshipId);
                // A failed upload stays shown until an upload succeeds or another championship opens.
                var successful = response.Success;
                // A successful upload clears any earlier error, and a failed one appends the
                // service's error text to the message shown.
                ErrorMessage = successful ? null : "Upload failed, please retry. Error " + response.Error;
            }
            catch (Exception ex)
            {
                ErrorMessage = "Upload failed, please retry. Error " + ex.Message;
            }
            finally
            {
                ShowProcessingOverlay = false;
                UpdatingGrids = false;
            }
        }

        #endregion
    }
}
