/*
 * Edits the settings of one TV device: name, screen size, border and assigned playlist.
 * InitializeForTv copies the values from a TvViewModel, loads the playlists from the timing
 * service and preselects the TV's current playlist. It also implements IDataErrorInfo, so bound
 * controls show an error when the name is blank or no real playlist is chosen. Save checks the
 * same two rules before sending an update. Both Save and Delete put a service failure or exception
 * text in Error.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Collections.Generic;
using Caliburn.Micro;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Command.Tv;
using ObriNoService.Contracts.Dto.Tv;

namespace ObriNo.UI.Modules.Tv.TvConfig
{
    public class TvDetailViewModel : ScreenEx, IDataErrorInfo
    {
        #region Fields

        private readonly BindableCollection<TvPlaylistInfo> _playLists;

        private readonly ITimingServiceClient _timingServiceClient;

        private string _friendlyName;

        private TvViewModel _tv;

        private TvPlaylistInfo _selectedPlayList;

        private Int32? _screenHeight;

        private Int32? _screenWidth;

        private Boolean _showBorder;

        private String _error;

        #endregion

        #region Constructor

        public TvDetailViewModel(ITimingServiceClient timingServiceClient)
        {
            _timingServiceClient = timingServiceClient;
            _playLists = new BindableCollection<TvPlaylistInfo>();
        }

        #endregion

        #region Methods
        public async Task InitializeForTv(TvViewModel tvValues)
        {
            Tv = tvValues;
            // Clears an error left over from a TV edited earlier on this screen.
            Error = null;

            FriendlyName = tvValues.FriendlyName;
            ScreenWidth = tvValues.ScreenWidth;
            ScreenHeight = tvValues.ScreenHeight;
            ShowBorder = tvValues.ShowBorder;

            await LoadPlaylists();

            // If the TV's playlist id is not in the list, the first entry is chosen. After a
            // successful load that is the "<Select a playlist>" entry, so validation asks the user
            // to pick one.
            SelectedPlayList = PlayLists.FirstOrDefault(pl => pl.Id == tvValues.PlaylistId) ?? PlayLists.FirstOrDefault();

            NotifyOfPropertyChange("InitializeForTv");
        }

        private async Task LoadPlaylists()
        {
            try
            {
                // When the response fails or an exception is thrown, the list keeps whatever it
                // held before and no error is shown.
                GetPlaylistsArgs.Response response = await _timingServiceClient.Tv.GetPlaylists();

                if (response.Success)
                {
                    _playLists.Clear();

                    // The "<Select a playlist>" entry with Id -1 always comes first, ahead of the
                    // service's playlists.
                    _playLists.AddRange(new[] { new TvPlaylistInfo { Id = -1, Name = "<Select a playlist>" } }.Concat(response.PlayLists));
                }
            }
            catch (Exception)
            {

            }
        }

        #endregion

        #region Properties

        public String FriendlyName
        {
            get { return _friendlyName; }
            set { Set(ref _friendlyName, value); }
        }

        public Int32? ScreenWidth
        {
            get { return _screenWidth; }
            set { Set(ref _screenWidth, value); }
        }

        public Int32? ScreenHeight
        {
            get { return _screenHeight; }
            set { Set(ref _screenHeight, value); }
        }

        public Boolean ShowBorder
        {
            get { return _showBorder; }
            set { Set(ref _showBorder, value); }
        }

        public TvViewModel Tv
        {
            get { return _tv; }
            set { Set(ref _tv, value); }
        }

        public IObservableCollection<TvPlaylistInfo> PlayLists
        {
            get { return _playLists; }
        }

        public TvPlaylistInfo SelectedPlayList
        {
            get { return _selectedPlayList; }
            set
            {
                // Announcing PlayLists makes bindings re-read the indexer for "PlayLists", so an
                // error shown on the list control updates with the selection.
                if (Set(ref _selectedPlayList, value))
                {
                    NotifyOfPropertyChange("PlayLists");
                }
            }
        }

        /// <summary>
        /// Per-property validation for IDataErrorInfo: null means valid, and names not handled
        /// below are always valid.
        /// </summary>
        public String this[String columnName]
        {
            get
            {
                switch (columnName)
                {
                    case "FriendlyName":

                        if (String.IsNullOrWhiteSpace(FriendlyName))
                        {
                            return "Please enter a name for this device";
                        }

                        break;

                    case "PlayLists":
                    case "SelectedPlayList":
                        // Id < 1 rejects the -1 "<Select a playlist>" entry and any id of 0.
                        if (SelectedPlayList == null || SelectedPlayList.Id < 1)
                        {
                            return "Please select a playlist for this device";
                        }

                        break;
                }

                return null;
            }
        }

        /// <summary>
        /// Why the last save or delete of this screen failed; null when it succeeded.
        /// </summary>
        public String Error
        {
            get { return _error; }
            private set { Set(ref _error, value); }
        }

        #endregion

        #region Methods

        public async Task Save()
        {
            // Same rules as the indexer. An invalid form returns without calling the service and
            // without setting Error.
            if (String.IsNullOrWhiteSpace(FriendlyName) || SelectedPlayList == null || SelectedPlayList.Id < 1)
            {
                return;
            }

            try
            {
                var response = await _timingServiceClient.Tv.UpdateTvConfiguration(Tv.Id, FriendlyName, ScreenWidth, ScreenHeight, SelectedPlayList.Id, ShowBorder);
                // A successful save clears any earlier error.
                Error = response.Success ? null : "The TV could not be saved: " + response.Error;
            }
            catch (Exception ex)
            {
                Error = "The TV could not be saved: " + ex.Message;
            }
        }

        /// <summary>
        /// Deletes the TV with Tv.Id without any validation; failures end up in Error as with Save.
        /// </summary>
        public async Task Delete()
        {
            try
            {
                var response = await _timingServiceClient.Tv.DeleteTvConfiguration(Tv.Id);
                Error = response.Success ? null : "The TV could not be deleted: " + response.Error;
            }
            catch (Exception ex)
            {
                Error = "The TV could not be deleted: " + ex.Message;
            }
        }

        #endregion
    }
}
