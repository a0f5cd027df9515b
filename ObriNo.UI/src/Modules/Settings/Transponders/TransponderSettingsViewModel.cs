/*
 * Lists the transponders fetched from the timing service client and shows a details screen for the
 * selected one as the active child item. Initialization loads the list first and then subscribes
 * to TransponderUpdated on the dispatcher scheduler, patching long numbers in place. Activation
 * registers the print and clear flyouts, and deactivation unregisters the same two. Print, Import,
 * Export and Clear each start a service or screen action. Clearing sends zeroed long numbers for
 * every assigned transponder and then reloads the list from the service.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ObriNo.Core;
using ObriNo.Core.Infrastructure;
using ObriNo.UI.CommonViews.Flyouts;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Messages;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Command.Reports;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using Caliburn.Micro;

namespace ObriNo.UI.Modules.Settings.Transponders
{
    public class TransponderSettingsViewModel :
        Conductor<ScreenEx>.Collection.OneActive,
        ISettingsViewModel
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private readonly IResolutionContext _resolutionContext;
        private readonly IDispatcherScheduler _dispatcherScheduler;
        private readonly IPrintOptionsFlyoutViewModel _printOptionsFlyout;
        private readonly IMessenger _messenger;
        private readonly IClearTranspondersFlyoutViewModel _clearTranspondersFlyout;

        private TransponderViewModel _selectedTransponder;

        private IDisposable _transponderUpdatedSubscription;

        public TransponderSettingsViewModel(
            ITimingServiceClient timingServiceClient,
            IServiceLocator serviceLocator,
            IDispatcherScheduler dispatcherScheduler,
            IPrintOptionsFlyoutViewModel printOptionsFlyout,
            IMessenger messenger,
            IClearTranspondersFlyoutViewModel clearTranspondersFlyout)
        {
            _timingServiceClient = timingServiceClient;
            _resolutionContext = serviceLocator.RootResolutionContext;
            _dispatcherScheduler = dispatcherScheduler;
            _printOptionsFlyout = printOptionsFlyout;
            _messenger = messenger;
            _clearTranspondersFlyout = clearTranspondersFlyout;
            this.Transponders = new BindableCollection<TransponderViewModel>();
            DisplayName = "Transponders";
        }

        public IObservableCollection<TransponderViewModel> Transponders { get; private set; }

        public int Order
        {
            get { return 60; }
        }

        public bool Show
        {
            get { return true; }
        }

        public bool ShowExport
        {
            // Export opens the exported file's folder through the shell on this machine, and this
            // flag follows the client's IsLocal.
            get { return _timingServiceClient.IsLocal; }
        }

        public TransponderViewModel SelectedTransponder
        {
            get { return _selectedTransponder; }
            set
            {
                // Clears the flag on the previous row before replacing it, so this setter leaves
                // at most one row marked ItemSelected.
                if (_selectedTransponder != null)
                {
                    _selectedTransponder.ItemSelected = false;
                }

                _selectedTransponder = value;

                if (value != null)
                {
                    // Given a long number and a transponder id, returns the ids of the other rows
                    // sharing that positive long number. For rows 1→500, 2→500 and 3→0, the call
                    // (500, 1) gives {2}, and (0, 3) gives an empty set because zero is excluded.
                    // It reads Transponders each time it is called, so later list changes are
                    // seen.
                    Func<int, int, ISet<int>> getDuplicatedTransponders = (txNumber, id) => new HashSet<int>(
                        this.Transponders
                            .Where(t => t.LongNumber > 0 && t.LongNumber == txNumber && t.TransponderId != id)
                            .Select(t => t.TransponderId));

                    // A new details model is resolved on every selection, with the anonymous
                    // object's members supplied as named constructor arguments.
                    var model = _resolutionContext.Resolve<TransponderDetailsViewModel>(new
                    {
                        transponderId = value.TransponderId,
                        longNumber = value.LongNumber,
                        isDuplicate = getDuplicatedTransponders
                    });

                    // Activation is not awaited, so the row is flagged while the details screen
                    // may still be activating.
                    this.ActivateItemAsync(model);

                    _selectedTransponder.ItemSelected = true;
                }
            }
        }

        protected override async Task OnInitializeAsync(CancellationToken cancellationToken)
        {
            await base.OnInitializeAsync(cancellationToken);

            await this.LoadTransponders();

            // Matches by TransponderId and ignores updates for ids not in the list. ObserveOn
            // moves the write onto the dispatcher scheduler, where the bound collection's rows are
            // changed.
            _transponderUpdatedSubscription = _timingServiceClient.TransponderUpdated
                .ObserveOn(_dispatcherScheduler)
                .Subscribe(x =>
                {
                    var transponder = this.Transponders.FirstOrDefault(p => p.TransponderId == x.TransponderId);

                    if (transponder != null)
                        transponder.LongNumber = x.NewLongNumber;
                });
        }

        protected override async Task OnActivateAsync(CancellationToken cancellationToken)
        {
            // Each activation registers both flyouts, and OnDeactivateAsync unregisters the same
            // pair.
            _messenger.Send(new RegisterFlyout { FlyoutViewModel = _printOptionsFlyout });
            _messenger.Send(new RegisterFlyout { FlyoutViewModel = _clearTranspondersFlyout });

            await base.OnActivateAsync(cancellationToken);
        }

        protected override async Task OnDeactivateAsync(bool close, CancellationToken cancellationToken)
        {
            _messenger.Send(new UnregisterFlyout { FlyoutViewModel = _printOptionsFlyout });
            _messenger.Send(new UnregisterFlyout { FlyoutViewModel = _clearTranspondersFlyout });

            await base.OnDeactivateAsync(close, cancellationToken);
        }

        private async Task LoadTransponders()
        {
            // If the call fails, the current list stays as it is. On success, the list is replaced
            // with rows sorted by TransponderId.
            var transpondersArgs = await _timingServiceClient.GetTransponders();

            if (transpondersArgs.Success)
            {
                this.Transponders.Clear();

                this.Transponders.AddRange(transpondersArgs.Transponders
                    .OrderBy(x => x.TransponderId)
                    .Select(t =>
                        new TransponderViewModel
                        {
                            TransponderId = t.TransponderId,
                            LongNumber = t.LongNumber
                        }));
            }
        }

        public async Task Print()
        {
            try
            {
                // Any exception from showing the flyout or printing is swallowed. The printer
                // callback forwards the pdf flag and copy count to PrintHireTransponders.
                await _printOptionsFlyout.Show("Transponders", ReportTypeInfo.Unspecified,
                    pdfEnabled: true,
                    printOptions: null,
                    printerOptions: async (pdf, copies) =>
                    {
                        return await _timingServiceClient.Reports.PrintHireTransponders(pdf, copies);
                    });
            }
            catch (Exception)
            {
            }
        }

        public void Import()
        {
            // The import screen is given this same collection instance, not a copy.
            this.ActivateItemAsync(new TransponderImportViewModel(_timingServiceClient, this.Transponders));
        }

        public async Task Export()
        {
            try
            {
                var response = await _timingServiceClient.ExportTransponders();

                // The folder is opened only when the export succeeds and returns a non-blank file
                // name; any exception is swallowed.
                if (response.Success && !string.IsNullOrWhiteSpace(response.FullFileName))
                {
                    var directoryName = new FileInfo(response.FullFileName).DirectoryName;

                    if (!string.IsNullOrWhiteSpace(directoryName))
                    {
                        Process.Start(new ProcessStartInfo(directoryName) { UseShellExecute = true });
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public void Clear()
        {
            // The flyout is given ClearTransponders to run, so nothing is cleared unless the
            // flyout invokes it.
            _clearTranspondersFlyout.Show(ClearTransponders);
        }

        private async Task ClearTransponders()
        {
            // Only rows with a positive long number are sent, each with LongNumber 0. For rows
            // 1→500 and 2→0, only transponder 1 is sent.
            var transponders = this.Transponders
                .Where(t => t.LongNumber > 0)
                .Select(t => new TransponderInfo
                {
                    TransponderId = t.TransponderId,
                    LongNumber = 0
                })
                .ToArray();
                
            await _timingServiceClient.SaveTransponders(transponders);

            // The list is rebuilt from the service rather than edited locally. The result of
            // SaveTransponders is not checked before reloading.
            await LoadTransponders();
        }
    }
}
