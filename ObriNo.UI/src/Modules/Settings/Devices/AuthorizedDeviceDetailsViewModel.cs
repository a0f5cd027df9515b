/*
 * A details screen for one device shows its read-only fields and lets the user edit its friendly
 * name and pick claims as checkable items, where a "/" in a code marks a child of the code before
 * it. Call Initialize with a device before using FriendlyName, because that property reads and
 * writes through Device with no null check. Changing the name or any claim selection raises change
 * notices for the button-state properties. Authorize, Block, Save and Remove pass the device's
 * data to the delegates given to the constructor. Validation is kept in a dictionary that serves
 * both IsValid and the IDataErrorInfo indexer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.UI.Infrastructure;
using Caliburn.Micro;

namespace ObriNo.UI.Modules.Settings.Devices
{
    public class AuthorizedDeviceDetailsViewModel : ScreenEx, IDataErrorInfo
    {
        private DeviceViewModel _device;

        private readonly Func<int, string, string, string[], Task> _authorizeDevice;
        private readonly Func<int, string, Task> _blockDevice;
        private readonly Func<int, string, string[], Task> _updateDevice;
        private readonly Func<int, Task> _removeDevice;

        /// <summary>
        /// Keyed by property name so the IDataErrorInfo indexer can find a property's check; each
        /// function returns an error message or null.
        /// </summary>
        private readonly Dictionary<string, Func<string>> _validations;

        public AuthorizedDeviceDetailsViewModel(IEnumerable<PrivenexClaim> claims,
            Func<int, string, string, string[], Task> authorizeDevice,
            Func<int, string, Task> blockDevice,
            Func<int, string, string[], Task> updateDevice,
            Func<int, Task> removeDevice)
        {
            _authorizeDevice = authorizeDevice;
            _blockDevice = blockDevice;
            _updateDevice = updateDevice;
            _removeDevice = removeDevice;

            _validations = BuildValidations();

            // Populate our claims
            var availableClaims = claims.Select(c => new ClaimSelectionItem
            {
                Code = c.Code,
                Name = c.Description,
                Item = c,
                SelectedChanged = b => OnClaimStateChanged(c.Code, b)
            }).ToList();

            // Work out which ones would be a parent
            var possibleParents = availableClaims
                .Where(c => !c.Selected && !c.Code.Contains("/"))
                .ToList();

            // Any claim under an unselected parent starts disabled: "users/read" is disabled when
            // "users" is unselected. Top-level codes contain no "/", so they can never match a
            // parent prefix and stay enabled.
            foreach (var claim in availableClaims)
            {
                var found = possibleParents.Any(pc => claim.Code.StartsWith(pc.Code + "/"));
                claim.Enabled = !found;
            }



            Claims = new BindableCollection<ClaimSelectionItem>(availableClaims);
        }

        public DeviceViewModel Device
        {
            get => _device;
            set => Set(ref _device, value);
        }

        /// <summary>
        /// Pending is reported when no device is set.
        /// </summary>
        public DeviceStatus Status => Device?.Status ?? DeviceStatus.Pending;

        public string AuthCode => Device?.AuthCode;
        public string DeviceName => Device?.DeviceName;

        public string FriendlyName
        {
            get => Device.FriendlyName;
            set
            {
                Device.FriendlyName = value;

                NotifyOfPropertyChange(nameof(FriendlyName));

                SetButtonStates();
            }
        }

        /// <summary>
        /// The prefix match reaches every depth: deselecting "a" clears and disables both "a/b" and
        /// "a/b/c". Selecting "a" only re-enables its descendants and leaves them unchecked.
        /// </summary>
        private void OnClaimStateChanged(string claimCode, bool selected)
        {
            var prefix = claimCode + "/";
            foreach (var claim in Claims)
            {
                if (claim.Code.StartsWith(prefix))
                {
                    if (!selected)
                    {
                        claim.Selected = false;
                        claim.Enabled = false;
                    }
                    else
                    {
                        claim.Enabled = true;
                    }
                }
            }


            NotifyOfPropertyChange(nameof(Claims));

            SetButtonStates();
        }

        private void SetButtonStates()
        {
            NotifyOfPropertyChange(nameof(CanAuthorize));
            NotifyOfPropertyChange(nameof(CanBlock));
            NotifyOfPropertyChange(nameof(ShowSave));
            NotifyOfPropertyChange(nameof(CanSave));
        }

        public string DeviceAddress => Device?.DeviceAddress;
        public string UserAgent => Device?.UserAgent;
        public string MacAddress => Device?.MacAddress;

        /// <summary>
        /// Selection is copied from the device's SelectedClaims by code, and codes missing from
        /// Claims are ignored. Refresh then raises a change notice for every property, so
        /// properties that read Device pick up the new device.
        /// </summary>
        public void Initialize(DeviceViewModel device)
        {
            Device = device;
            
            foreach (var claim in Claims)
            {
                claim.Selected = device.SelectedClaims.Contains(claim.Code);
            }

            Refresh();
        }

        public IObservableCollection<ClaimSelectionItem> Claims { get; }

        /// <summary>
        /// IsValid is required here, so a blank name or no selected claim disables Authorize.
        /// </summary>
        public bool CanAuthorize => Device != null && Device.Status != DeviceStatus.Authorized && IsValid;

        public async Task Authorize()
        {
            try
            {
                // Selected codes are sent in the order they appear in Claims.
                await _authorizeDevice(Device.DeviceId, AuthCode, FriendlyName, Claims.Where(c => c.Selected).Select(c => c.Code).ToArray());
            }
            catch (Exception ex)
            {
                
            }
        }

        public bool CanBlock => Device != null && Device.Status != DeviceStatus.Blocked;

        public async Task Block()
        {
            try
            {
                await _blockDevice(Device.DeviceId, AuthCode);
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Saving is offered only for an already authorized device. Other devices go through
        /// Authorize, which sends the auth code as well.
        /// </summary>
        public bool ShowSave => Device != null && Device.Status == DeviceStatus.Authorized;

        public bool CanSave => ShowSave && IsValid;

        public async Task Save()
        {
            try
            {
                var claims = Claims.Where(c => c.Selected).Select(c => c.Code).ToArray();
                await _updateDevice(Device.DeviceId, FriendlyName, claims);
            }
            catch (Exception ex)
            {

            }
        }

        public async Task Remove()
        {
            try
            {
                await _removeDevice(Device.DeviceId);
            }
            catch (Exception ex)
            {

            }
        }

        

        private Dictionary<string, Func<string>> BuildValidations()
        {
            return new Dictionary<string, Func<string>>
            {
                {nameof(FriendlyName), () => string.IsNullOrWhiteSpace(FriendlyName) ? "Please enter friendly name" : null},
                {nameof(Claims), () => Claims.All(x => !x.Selected) ? "Please select one or more permissions" : null},
                
            };
        }

        /// <summary>
        /// Every validator must return null. For example, a name of "  " fails the
        /// IsNullOrWhiteSpace check, so IsValid is false.
        /// </summary>
        public bool IsValid => _validations.Values.All(v => v() == null);

        /// <summary>
        /// Columns with no validator report no error.
        /// </summary>
        public string this[string columnName] => _validations.TryGetValue(columnName, out Func<string> v) ? v() : null;
        public string Error { get; }



        public class ClaimSelectionItem : CommonViewModels.CheckedSelectionItem<PrivenexClaim>
        {
            /// <summary>
            /// Child codes, those containing "/", are shown indented under their parent.
            /// </summary>
            public bool Indent => Code.Contains("/");

            private bool _enabled;
            public bool Enabled
            {
                get => _enabled;
                // The change notice fires on every set, even when the value is unchanged.
                set
                {
                    _enabled = value;
                    OnPropertyChanged(nameof(Enabled));
                }
            }
        }

    }
}
