/*
 * Lets the user pick an image for an Image playlist entry from the images the service holds, or
 * upload a new one from disk. Initialize loads the list with a leading "<select image>" entry and
 * selects the entry whose name matches the stored address, or else that first entry. The selected
 * name becomes Address, and Args is always empty. After a successful upload the list reloads with
 * the uploaded name selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using ObriNo.Core.Enums;
using ObriNo.Core.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Command.Tv;
using ObriNoService.Contracts.Dto;
using Caliburn.Micro;
using Microsoft.Win32;

namespace ObriNo.UI.Modules.Tv.Playlists
{
    public class TvImageSettingsViewModel : NotifyObject, IItemTypeSettingsViewModel
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private readonly BindableCollection<ImageInfo> _files;
        private  ImageInfo _selectedFile;

        public TvImageSettingsViewModel(ITimingServiceClient timingServiceClient)
        {
            _timingServiceClient = timingServiceClient;
            _files = new BindableCollection<ImageInfo>();
        }

        public IObservableCollection<ImageInfo> Files => _files;

        public ImageInfo SelectedFile
        {
            get => _selectedFile;
            set => Set(ref _selectedFile, value);
        }

        public TvPlaylistItemType ItemType => TvPlaylistItemType.Image;

        public string Address => SelectedFile?.Name;

        public string Args => "";

        /// <summary>
        /// Because this is async void, the caller does not wait: Files is still empty when
        /// Initialize returns, and the args parameter is not used.
        /// </summary>
        public async void Initialize(string address, string args)
        {
            await LoadImages(address);
        }

        private async Task LoadImages(string selectedFileName)
        {
            try
            {
                var response = await _timingServiceClient.Tv.GetTvImages();
                if (response.Success)
                {
                    Files.Clear();
                    // Because the placeholder is prepended, Files[0] exists after any successful
                    // response. For example, a stored address "x.png" that the service no longer
                    // lists selects the placeholder.
                    _files.AddRange(new[] {new ImageInfo {Name = "<select image>"}}.Concat(response.Images));
                    SelectedFile = Files.FirstOrDefault(f => f.Name == selectedFileName) ?? Files[0];
                }
            }
            catch (Exception)
            {
                
            }
        }

        public async Task AddImage()
        {
            try
            {
                var dialog = new OpenFileDialog
                {
                    CheckFileExists = true,
                    Filter = "Images|*.gif;*.jpg;*.png",
                    Multiselect = false
                };

                if (dialog.ShowDialog() == true)
                {
                    // The whole file is read into memory and sent with only its name part, without
                    // the directory.
                    var content = System.IO.File.ReadAllBytes(dialog.FileName);
                    var fileName = System.IO.Path.GetFileName(dialog.FileName);
                    var response = await _timingServiceClient.Tv.AddImage(fileName, content);
                    // Reloading by the uploaded name selects the new image if the service lists it
                    // under that name.
                    if(response.Success)
                        await LoadImages(fileName);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
