/*
 * Drives the authorized-device settings page. On activation it fetches claim definitions and then
 * the client device list from a local HTTP API, shows the devices as DeviceViewModel rows, and
 * opens a details view for the chosen row. That details view gets four callbacks that post
 * authorize, block, update or delete requests. Each successful request reloads the list, and the
 * reload restores the previous selection. All calls share one lazily created HttpClient and the
 * same token header. Any exception is swallowed, so the page keeps whatever was last loaded.
 */
namespace ObriNo.UI.Modules.Settings.Devices
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Runtime.Serialization;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using ObriNoService.Client;
    using Caliburn.Micro;
    using Core.Infrastructure;
    using Core.UI.Infrastructure;
    using Newtonsoft.Json;

    /// <summary>
    /// As a one-active conductor it keeps at most one AuthorizedDeviceDetailsViewModel active: the
    /// one built for the current SelectedDevice.
    /// </summary>
    public class AuthorizedDeviceSettingsViewModel : Conductor<AuthorizedDeviceDetailsViewModel>.Collection.OneActive, ISettingsViewModel
    {
        /// <summary>
        /// Every request sends this value with its dashes stripped, as the parameter "token=..."
        /// under the Token authorization scheme.
        /// </summary>
        private const string Token = "00000000-0000-0000-0000-000000000000";
        /// <summary>
        /// Used as the HttpClient timeout, so a request taking longer than 5 seconds throws and is
        /// absorbed by its method's catch.
        /// </summary>
        private static readonly TimeSpan WebTimeout = TimeSpan.FromSeconds(5.0D);
        private readonly ITimingServiceClient _timingServiceClient;
        private readonly IServiceLocator _serviceLocator;
        private DeviceViewModel _selectedDevice;
        /// <summary>
        /// Created by whichever request method runs first, then reused by all of them for the life
        /// of the page.
        /// </summary>
        private HttpClient _httpClient;
        /// <summary>
        /// Used both to read responses and to write request bodies. Ignoring nulls means a null
        /// friendlyName or claims is left out of a body rather than written as null.
        /// </summary>
        private readonly JsonSerializer _serializer;
        /// <summary>
        /// Stays null until LoadClaims succeeds. SelectedDevice substitutes an empty array, so the
        /// details view always receives a list.
        /// </summary>
        private IEnumerable<PrivenexClaim> _claims;

        public AuthorizedDeviceSettingsViewModel(ITimingServiceClient timingServiceClient, IServiceLocator serviceLocator)
        {
            _timingServiceClient = timingServiceClient;
            _serviceLocator = serviceLocator;
            _serializer = CreateSerializer();
            this.DisplayName = "Devices";
            this.Devices = new BindableCollection<DeviceViewModel>();
        }

        private static JsonSerializer CreateSerializer()
        {
            JsonSerializer serializer = new JsonSerializer();
            serializer.NullValueHandling = NullValueHandling.Ignore;

            return serializer;
        }

        /// <summary>
        /// Returns the fixed value 300 required by ISettingsViewModel.
        /// </summary>
        public int Order
        {
            get { return 300; }
        }

        /// <summary>
        /// True only when the timing service client reports IsLocal.
        /// </summary>
        public bool Show
        {
            get { return _timingServiceClient.IsLocal; }
        }

        public IObservableCollection<DeviceViewModel> Devices { get; }

        /// <summary>
        /// Setting this swaps the details view. The old row's ItemSelected is cleared. A non-null
        /// value resolves a fresh details view model with the claims and the four request
        /// callbacks, initializes it with the row and activates it. Null activates nothing.
        /// </summary>
        public DeviceViewModel SelectedDevice
        {
            get { return _selectedDevice; }
            set
            {
                if (_selectedDevice != null)
                {
                    _selectedDevice.ItemSelected = false;
                }

                _selectedDevice = value;
                this.NotifyOfPropertyChange(nameof(SelectedDevice));

                if (value != null)
                {
                    // Wrapping the private request methods as delegates lets the details view
                    // trigger HTTP calls without holding this page. They go to the resolver with
                    // the claims in one anonymous object keyed by name.
                    var authorizeDevice = new Func<int, string, string, string[], System.Threading.Tasks.Task>(AuthorizeDevice);
                    var block = new Func<int, string, System.Threading.Tasks.Task>(BlockDevice);
                    var update = new Func<int, string, string[], System.Threading.Tasks.Task>(UpdateDevice);
                    var remove = new Func<int, System.Threading.Tasks.Task>(RemoveDevice);

                    var authorizedDeviceDetails = _serviceLocator.RootResolutionContext
                        .Resolve<AuthorizedDeviceDetailsViewModel>(new { claims = _claims ?? new PrivenexClaim[0], authorizeDevice, blockDevice = block, updateDevice = update, removeDevice = remove });

                    authorizedDeviceDetails.Initialize(value);
                    this.ActivateItemAsync(authorizedDeviceDetails);
                    // By this point _selectedDevice already holds the new value, so this marks the
                    // newly chosen row.
                    _selectedDevice.ItemSelected = true;
                }
                else
                {
                    this.ActivateItemAsync(null);
                }
            }
        }

        /// <summary>
        /// Claims load before devices because LoadDevices may restore a selection, which builds a
        /// details view from _claims; loading in the other order would hand it stale or empty
        /// claims.
        /// </summary>
        protected override async Task OnActivateAsync(CancellationToken cancellationToken)
        {
            try
            {
                await base.OnActivateAsync(cancellationToken);

                await LoadClaims();
                await LoadDevices();
            }
            catch (Exception exception)
            {
                // Swallow if it fails, is not critical
            }
        }

        /// <summary>
        /// Refreshes only the device list; claims keep the values loaded on activation.
        /// </summary>
        public async System.Threading.Tasks.Task Reload()
        {
            await LoadDevices();
        }

        /// <summary>
        /// GETs the claim definitions and stores them in _claims. A timeout or a transport error
        /// leaves the previous claims untouched.
        /// </summary>
        private async System.Threading.Tasks.Task LoadClaims()
        {
            try
            {
                if (_httpClient == null)
                {
                    _httpClient = new HttpClient() { Timeout = WebTimeout };
                }

                using (var request = new HttpRequestMessage(HttpMethod.Get, "http://localhost:8081/api/claims"))
                {
                    // Same header on every request in this class: scheme Token with the dash-free
                    // token parameter.
                    request.Headers.Authorization = new AuthenticationHeaderValue("Token", $"token={Token.Replace("-", "")}");

                    var cancelSource = new CancellationTokenSource();
                    var response = await _httpClient.SendAsync(request, cancelSource.Token);

                    using (StringReader reader = new StringReader(await response.Content.ReadAsStringAsync()))
                    {
                        using (var jsonReader = new JsonTextReader(reader))
                        {
                            // The body is parsed without checking the status code. An empty body
                            // yields null, which SelectedDevice later replaces with an empty
                            // array. JSON that is not an array throws into the catch, which keeps
                            // the old claims.
                            var claims = _serializer.Deserialize<IEnumerable<PrivenexClaim>>(jsonReader);

                            _claims = claims;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Swallow if it fails, is not critical
            }
        }

        /// <summary>
        /// Rebuilds Devices from the server's client list, then re-selects the row that was
        /// selected before, so the details view reopens on fresh data after each reload or request.
        /// </summary>
        private async System.Threading.Tasks.Task LoadDevices()
        {
            try
            {
                if (_httpClient == null)
                {
                    _httpClient = new HttpClient() { Timeout = WebTimeout };
                }

                using (var request = new HttpRequestMessage(HttpMethod.Get, "http://localhost:8081/api/clients"))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Token", $"token={Token.Replace("-", "")}");

                    var cancelSource = new CancellationTokenSource();
                    var response = await _httpClient.SendAsync(request, cancelSource.Token);

                    using (StringReader reader = new StringReader(await response.Content.ReadAsStringAsync()))
                    {
                        using (var jsonReader = new JsonTextReader(reader))
                        {
                            var devices = _serializer.Deserialize<IEnumerable<Device>>(jsonReader);
                            // Kept because the rebuilt list holds new DeviceViewModel instances;
                            // the old row is needed only to find its counterpart among them.
                            var currentSelection = this.SelectedDevice;

                            this.Devices.Clear();
                            // Rows are ordered by the numeric value of DeviceStatus. HostName maps
                            // to DeviceName and HostAddress to DeviceAddress. A null Claims
                            // becomes an empty array, so rows built here never carry null
                            // SelectedClaims.
                            this.Devices.AddRange(devices.OrderBy(d => d.Status).Select(d => new DeviceViewModel
                            {
                                DeviceId = d.Id,
                                AuthCode = d.AuthCode,
                                DeviceName = d.HostName,
                                FriendlyName = d.FriendlyName,
                                DeviceAddress = d.HostAddress,
                                Status = d.Status,
                                CreatedDateTime = d.CreatedDateTime,
                                BlockedDateTime = d.BlockedDateTime,
                                UserAgent = d.UserAgent,
                                MacAddress = d.MacAddress,
                                AuthorizedDateTime = d.AuthorizedDateTime,
                                LastAccessDateTime = d.LastAccessDateTime,
                                SelectedClaims = d.Claims ?? new string[] {}
                            }));

                            // Assigning through the property runs the full setter, which builds a
                            // new details view for the fresh row. If no row matches, the setter
                            // receives null and takes its null branch.
                            if (currentSelection != null)
                            {
                                this.SelectedDevice = this.Devices.FirstOrDefault(u =>
                                {
                                    // Matches by id when the old row has a positive id, otherwise
                                    // by host name. For example, an old row with DeviceId 0 and
                                    // DeviceName "PC1" reselects the first new row named "PC1";
                                    // one with DeviceId 7 reselects the row with id 7.
                                    return currentSelection.DeviceId > 0
                                        ? u.DeviceId == currentSelection.DeviceId
                                        : string.Equals(u.DeviceName, currentSelection.DeviceName);
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Swallow if it fails, is not critical
            }
        }

        /// <summary>
        /// POSTs the id, auth code, friendly name and claims as JSON to the device's authorize
        /// route. The list reloads only on a 2xx status; any other status leaves it as shown.
        /// </summary>
        private async System.Threading.Tasks.Task AuthorizeDevice(int deviceId, string authCode, string friendlyName, string[] claims)
        {
            try
            {
                if (_httpClient == null)
                {
                    _httpClient = new HttpClient() { Timeout = WebTimeout };
                }

                using (var request = new HttpRequestMessage(HttpMethod.Post, $"http://localhost:8081/api/clients/{deviceId}/authorize"))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Token", $"token={Token.Replace("-", "")}");
                    // The JSON is written through a StringWriter into this builder. ToString is
                    // read only after both using blocks end, so the writers have flushed
                    // everything.
                    StringBuilder content = new StringBuilder();
                    using (StringWriter writer = new StringWriter(content))
                    {
                        using (var jsonWriter = new JsonTextWriter(writer))
                        {
                            // With NullValueHandling.Ignore a null member is omitted. For example,
                            // claims null with id 5 gives a body holding only id, authCode and
                            // friendlyName.
                            this._serializer.Serialize(jsonWriter, new { id=deviceId, authCode = authCode, friendlyName = friendlyName, claims = claims});
                        }
                    }

                    request.Content = new StringContent(content.ToString(), Encoding.UTF8, "application/json");
                    var cancelSource = new CancellationTokenSource();
                    var response = await _httpClient.SendAsync(request, cancelSource.Token);

                    if (response.IsSuccessStatusCode)
                    {
                        await LoadDevices();
                    }
                }
            }
            catch (Exception exception)
            {
                // Swallow if it fails, is not critical
            }
        }

        /// <summary>
        /// Same flow as AuthorizeDevice, but the body carries only the id and auth code and goes to
        /// the block route.
        /// </summary>
        private async System.Threading.Tasks.Task BlockDevice(int deviceId, string authCode)
        {
            try
            {
                if (_httpClient == null)
                {
                    _httpClient = new HttpClient() { Timeout = WebTimeout };
                }

                using (var request = new HttpRequestMessage(HttpMethod.Post, $"http://localhost:8081/api/clients/{deviceId}/block"))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Token", $"token={Token.Replace("-", "")}");
                    StringBuilder content = new StringBuilder();
                    using (StringWriter writer = new StringWriter(content))
                    {
                        using (var jsonWriter = new JsonTextWriter(writer))
                        {
                            this._serializer.Serialize(jsonWriter, new { id = deviceId, authCode = authCode});
                        }
                    }

                    request.Content = new StringContent(content.ToString(), Encoding.UTF8, "application/json");
                    var cancelSource = new CancellationTokenSource();
                    var response = await _httpClient.SendAsync(request, cancelSource.Token);

                    if (response.IsSuccessStatusCode)
                    {
                        await LoadDevices();
                    }
                }
            }
            catch (Exception exception)
            {
                // Swallow if it fails, is not critical
            }
        }

        /// <summary>
        /// POSTs id, friendly name and claims without an auth code to the update route, reloading
        /// on a 2xx status as the other calls do.
        /// </summary>
        private async System.Threading.Tasks.Task UpdateDevice(int deviceId, string friendlyName, string[] claims)
        {
            try
            {
                if (_httpClient == null)
                {
                    _httpClient = new HttpClient() { Timeout = WebTimeout };
                }

                using (var request = new HttpRequestMessage(HttpMethod.Post, $"http://localhost:8081/api/clients/{deviceId}/update"))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Token", $"token={Token.Replace("-", "")}");
                    StringBuilder content = new StringBuilder();
                    using (StringWriter writer = new StringWriter(content))
                    {
                        using (var jsonWriter = new JsonTextWriter(writer))
                        {
                            this._serializer.Serialize(jsonWriter, new { id = deviceId, friendlyName = friendlyName, claims = claims});
                        }
                    }

                    request.Content = new StringContent(content.ToString(), Encoding.UTF8, "application/json");
                    var cancelSource = new CancellationTokenSource();
                    var response = await _httpClient.SendAsync(request, cancelSource.Token);

                    if (response.IsSuccessStatusCode)
                    {
                        await LoadDevices();
                    }
                }
            }
            catch (Exception exception)
            { 
                // Swallow if it fails, is not critical
            }
        }

        /// <summary>
        /// Sends a DELETE with no body. After a successful delete the reload cannot find the
        /// removed row, so if that device was selected, SelectedDevice becomes null.
        /// </summary>
        private async System.Threading.Tasks.Task RemoveDevice(int deviceId)
        {
            try
            {
                if (_httpClient == null)
                {
                    _httpClient = new HttpClient() { Timeout = WebTimeout };
                }

                using (var request = new HttpRequestMessage(HttpMethod.Delete, $"http://localhost:8081/api/clients/{deviceId}"))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Token", $"token={Token.Replace("-", "")}");
                    var cancelSource = new CancellationTokenSource();
                    var response = await _httpClient.SendAsync(request, cancelSource.Token);

                    if (response.IsSuccessStatusCode)
                    {
                        await LoadDevices();
                    }
                }
            }
            catch (Exception exception)
            {
                // Swallow if it fails, is not critical
            }
        }
    }

    /// <summary>
    /// JSON shape of one client in the device list. Newtonsoft honours the DataMember names, so
    /// each property binds to the camel-case key given.
    /// </summary>
    [DataContract]
    public class Device
    {
        [DataMember(Name = "id")]
        public int Id { get; set; }

        [DataMember(Name = "hostAddress")]
        public string HostAddress { get; set; }

        [DataMember(Name = "hostName")]
        public string HostName { get; set; }

        [DataMember(Name = "friendlyName")]
        public string FriendlyName { get; set; }

        [DataMember(Name = "userAgent")]
        public string UserAgent { get; set; }

        [DataMember(Name = "macAddress")]
        public string MacAddress { get; set; }

        [DataMember(Name = "authCode")]
        public string AuthCode { get; set; }

        [DataMember(Name = "token")]
        public string Token { get; set; }

        [DataMember(Name = "status")]
        public DeviceStatus Status { get; set; }

        /// <summary>
        /// The timestamps are non-nullable DateTime. A missing key, or a null the serializer
        /// ignores, leaves them at DateTime.MinValue instead of failing the parse.
        /// </summary>
        [DataMember(Name = "createdDateTime")]
        public DateTime CreatedDateTime { get; set; }

        [DataMember(Name = "authorizedDateTime")]
        public DateTime AuthorizedDateTime { get; set; }

        [DataMember(Name = "blockedDateTime")]
        public DateTime BlockedDateTime { get; set; }

        [DataMember(Name = "lastAccessDateTime")]
        public DateTime LastAccessDateTime { get; set; }

        [DataMember(Name = "claims")]
        public string[] Claims { get; set; }
    }

    /// <summary>
    /// Shape of each entry in the claims response, bound through its DataMember names.
    /// </summary>
    [DataContract]
    public class PrivenexClaim
    {
        [DataMember(Name = "code")]
        public string Code { get; set; }

        [DataMember(Name = "description")]
        public string Description { get; set; }
    }

    /// <summary>
    /// Bindable row for one device; every setter goes through Set for change notification. AuthCode
    /// and Status also raise DisplayAuthCode, because that value depends on both.
    /// </summary>
    public class DeviceViewModel : NotifyObject
    {
        private bool _itemSelected;
        private int _deviceId;
        private string _deviceName;
        private string _deviceAddress;
        private string _userAgent;
        private string _authCode;
        private DeviceStatus _status;
        private DateTime _createdDateTime;
        private DateTime _authorizedDateTime;
        private DateTime _blockedDateTime;
        private DateTime _lastAccessDateTime;
        private string _friendlyName;
        private string[] _selectedClaims;
        private string _macAddress;

        /// <summary>
        /// Set and cleared by the page's SelectedDevice setter, not by the row itself.
        /// </summary>
        public bool ItemSelected
        {
            get { return _itemSelected; }
            set
            {
                Set(ref _itemSelected, value, nameof(ItemSelected));
            }
        }
        /// <summary>
        /// A positive id lets LoadDevices re-select this row by id after a reload; 0 falls back to
        /// matching DeviceName.
        /// </summary>
        public int DeviceId
        {
            get { return _deviceId; }
            set
            {
                Set(ref _deviceId, value, nameof(DeviceId));
            }
        }

        public string DeviceName
        {
            get { return _deviceName; }
            set
            {
                Set(ref _deviceName, value, nameof(DeviceName));
            }
        }

        public string FriendlyName
        {
            get { return _friendlyName; }
            set
            {
                Set(ref _friendlyName, value, nameof(FriendlyName));
            }
        }

        public string DeviceAddress
        {
            get { return _deviceAddress; }
            set
            {
                Set(ref _deviceAddress, value, nameof(DeviceAddress));
            }
        }

        public string UserAgent
        {
            get { return _userAgent; }
            set
            {
                Set(ref _userAgent, value, nameof(UserAgent));
            }
        }

        public string MacAddress
        {
            get { return _macAddress; }
            set
            {
                Set(ref _macAddress, value, nameof(MacAddress));
            }
        }

        public string AuthCode
        {
            get { return _authCode; }
            set
            {
                Set(ref _authCode, value, nameof(AuthCode));
                NotifyOfPropertyChange("DisplayAuthCode");
            }
        }

        /// <summary>
        /// Shows the auth code only while Status is Pending and an empty string otherwise. For
        /// example, a row moving from Pending to any other status shows nothing, though AuthCode
        /// keeps its value.
        /// </summary>
        public string DisplayAuthCode
        {
            get
            {
                if (this.Status != DeviceStatus.Pending)
                {
                    return "";
                }

                return this.AuthCode;
            }
        }

        public DeviceStatus Status
        {
            get { return _status; }
            set
            {
                Set(ref _status, value, nameof(Status));
                NotifyOfPropertyChange("DisplayAuthCode");
            }
        }

        /// <summary>
        /// Rows built by LoadDevices never hold null here, because missing claims are mapped to an
        /// empty array.
        /// </summary>
        public string[] SelectedClaims
        {
            get { return _selectedClaims; }
            set
            {
                Set(ref _selectedClaims, value, nameof(SelectedClaims));
            }
        }

        public DateTime CreatedDateTime
        {
            get { return _createdDateTime; }
            set
            {
                Set(ref _createdDateTime, value, nameof(CreatedDateTime));
            }
        }

        public DateTime AuthorizedDateTime
        {
            get { return _authorizedDateTime; }
            set
            {
                Set(ref _authorizedDateTime, value, nameof(AuthorizedDateTime));
            }
        }

        public DateTime BlockedDateTime
        {
            get { return _blockedDateTime; }
            set
            {
                Set(ref _blockedDateTime, value, nameof(BlockedDateTime));
            }
        }

        public DateTime LastAccessDateTime
        {
            get { return _lastAccessDateTime; }
            set
            {
                Set(ref _lastAccessDateTime, value, nameof(LastAccessDateTime));
            }
        }
    }
}
