/*
 * Shows and edits the mapping from kart numbers to transponder ids in a flyout on the left. Show
 * clears the rows and opens the flyout. It then loads the map sorted by kart number, adds one
 * blank row marked new, and loads the known transponder ids used for checking. Each row calls
 * OnMapViewModelChanged when its kart number or transponder id is set, and that method checks the
 * row and sends it to the timing service. While the flyout is open, a subscription pushes
 * transponder changes from the service into rows with a matching kart number.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.Core.Extensions;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Notification;
using Caliburn.Micro;
using MahApps.Metro.Controls;
using ObriNo.Core.Comparers;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public class EditTransponderMapFlyoutViewModel : FlyoutBaseViewModel, IEditTransponderMapFlyoutViewModel
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private IDisposable _mapChangedSubscription;
        /// <summary>
        /// Stays null until the transponder list loads, and while it is null the
        /// unknown-transponder check is skipped. It holds only ids of transponders whose LongNumber
        /// is above zero.
        /// </summary>
        private int[] _transponders;

        public EditTransponderMapFlyoutViewModel(ITimingServiceClient timingServiceClient)
            : base("EditTransponderMap", "Transponder map", Position.Left)
        {
            _timingServiceClient = timingServiceClient;
            Map = new BindableCollection<TransponderMapViewModel>();
        }

        public IObservableCollection<TransponderMapViewModel> Map { get; }

        public async Task Show()
        {
            // Rows from an earlier Show are removed before loading, so if the map call fails the
            // flyout opens with no rows at all, not even the blank one.
            Map.Clear();
            IsOpen = true;

            var map = await _timingServiceClient.GetTransponderMap();
            if (map.Success)
            {
                foreach (var item in map.Map.OrderBy(x => x.KartNumber, new NumberComparer()))
                {
                    // ValidateCallback is set last in the initializer, so setting KartNumber and
                    // TransponderId from the loaded data does not call back and send the row
                    // again.
                    Map.Add(new TransponderMapViewModel
                    {
                        KartNumber = item.KartNumber,
                        TransponderId = item.TransponderId,
                        Message = null,
                        ValidateCallback = async vm => await OnMapViewModelChanged(vm)
                    });
                }
                // Blank row for entering a new kart; it is only added when the map loaded.
                Map.Add(new TransponderMapViewModel
                {
                    IsNew = true,
                    ValidateCallback = async vm => await OnMapViewModelChanged(vm)
                });
            }

            var transponders = await _timingServiceClient.GetTransponders(false);
            if (transponders.Success)
            {
                _transponders = transponders.Transponders.Where(x => x.LongNumber > 0).Select(x => x.TransponderId).ToArray();
            }
        }

        /// <summary>
        /// Runs on every KartNumber or TransponderId change of a row; checks it, then saves it.
        /// An exception during the check or save is shown as a message on the row.
        /// </summary>
        private async Task OnMapViewModelChanged(TransponderMapViewModel vm)
        {
            try
            {
                vm.Message = null;
                vm.IsKartNumberInvalid = false;
                // Only the new row is checked for duplicates, and the check is exact string
                // equality, so "07" does not clash with an existing "7".
                if (vm.IsNew && !string.IsNullOrWhiteSpace(vm.KartNumber) && Map.Any(x => x != vm && x.KartNumber == vm.KartNumber))
                {
                    vm.Message = "Number is already in use";
                    vm.IsKartNumberInvalid = true;
                    return;
                }
                // A transponder id of zero or less, or one typed before the transponder list has
                // loaded, skips this check and is sent as is.
                if (vm.TransponderId > 0 && _transponders != null && !_transponders.Contains(vm.TransponderId))
                {
                    vm.Message = "Unknown transponder number";
                    return;
                }
                // A row with a blank kart number is not sent, and it shows no message.
                if (!string.IsNullOrWhiteSpace(vm.KartNumber))
                {
                    var result = await _timingServiceClient.UpdateTransponderMap(vm.KartNumber, vm.TransponderId);
                    if (!result.Success)
                    {
                        vm.Message = "Could not save";
                    }
                    // Once the new row is saved it becomes an ordinary row and another blank row
                    // is appended, so a further kart can be entered.
                    if (result.Success && vm.IsNew)
                    {
                        vm.IsNew = false;
                        Map.Add(new TransponderMapViewModel
                        {
                            IsNew = true,
                            ValidateCallback = async x => await OnMapViewModelChanged(x)
                        });
                    }
                }
            }
            catch (Exception)
            {
                vm.Message = "Could not save";
            }
        }

        /// <summary>
        /// The subscription lives only while the flyout is open: it is created on open and disposed
        /// on close.
        /// </summary>
        protected override void IsOpenChanged(bool isOpen)
        {
            base.IsOpenChanged(isOpen);

            if (isOpen)
            {
                _mapChangedSubscription = _timingServiceClient.TransponderMapUpdated.Subscribe(OnMapUpdated);
            }
            else
            {
                _mapChangedSubscription.SafeDispose();
            }
        }

        /// <summary>
        /// Uses UpdateTransponder rather than the TransponderId setter, so a change coming from the
        /// service is not checked again and not sent back to it. Every row whose kart number
        /// matches exactly is updated.
        /// </summary>
        private void OnMapUpdated(TransponderMapUpdated args)
        {
            foreach (var vm in Map)
            {
                if (vm.KartNumber == args.KartNumber)
                {
                    vm.UpdateTransponder(args.TransponderId);
                }
            }
        }
    }
}
