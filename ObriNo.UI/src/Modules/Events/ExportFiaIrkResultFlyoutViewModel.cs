/*
 * Runs a left-hand flyout that exports FIA IKR results for chosen sessions of an event. Show loads
 * the event's session list into checkable items, resets the message and opens the flyout;
 * ExportResults sends the selected sessions to the timing service and opens the returned folder.
 * The _initialized flag gates validation and the IDataErrorInfo indexer while sessions load, and
 * CanExportResults, which comes from Validate, controls the export action.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.UI.CommonViewModels;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Dto.Export;
using Caliburn.Micro;
using MahApps.Metro.Controls;

namespace ObriNo.UI.Modules.Events
{
    public partial interface IExportFiaIrkResultFlyoutViewModel : IFlyoutBaseViewModel
    {
    }

    public class ExportFiaIrkResultFlyoutViewModel : FlyoutBaseViewModel, IExportFiaIrkResultFlyoutViewModel, IDataErrorInfo
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private Dictionary<string, Func<string>> _validations;
        private int _eventId;
        private string _message;
        private bool _canExportResults;
        private bool _selectDeselctAll;
        private bool _initialized;

        public ExportFiaIrkResultFlyoutViewModel(ITimingServiceClient timingServiceClient) : base("UploadFiaIkrResult", "Upload FIA IKR results", Position.Left)
        {
            _timingServiceClient = timingServiceClient;
            Sessions = new BindableCollection<CheckedSelectionItem<SessionListInfo>>();

            _validations = BuildValidations();
        }

        public IObservableCollection<CheckedSelectionItem<SessionListInfo>> Sessions { get; }

        public string Message 
        { 
            get { return _message; }
            set { Set(ref _message, value); }
        }

        public bool SelectDeselctAll
        {
            get { return _selectDeselctAll; }
            set
            {
                Set(ref _selectDeselctAll, value);

                // Pushes the new value to every listed session, so the one checkbox selects or
                // clears all of them.
                foreach (var s in Sessions)
                    s.Selected = value;
            }
        }

        public async Task Show(int eventId)
        {
            _eventId = eventId;
            // Cleared first so the indexer reports no errors and EnableDisableButtons does nothing
            // until loading is done.
            _initialized = false;

            await LoadSessions(eventId);
            // The backing field is set directly so the setter does not overwrite each session's
            // Selected. Loaded sessions start unselected, so this is false, except for an empty
            // list, where All returns true.
            _selectDeselctAll = Sessions.All(s => s.Selected);
            NotifyOfPropertyChange(nameof(SelectDeselctAll));

            Message = null;
            _initialized = true;
            Refresh();
            EnableDisableButtons();
            IsOpen = true;
        }

        private async Task LoadSessions(int eventId)
        {
            // Emptied first, so on a failure, or an exception, no sessions of an event shown
            // before stay listed.
            Sessions.Clear();
            try
            {
                var result = await _timingServiceClient.GetEventSessionList(eventId);
                if (result.Success)
                {
                    // Sessions of type Sm are left out and every other session is added
                    // unselected. When Success is false nothing is added.
                    Sessions.AddRange(result.Sessions.Where(s => s.Type != ObriNoService.Contracts.Dto.SessionListTypeInfo.Sm).Select(s =>
                        new CheckedSelectionItem<SessionListInfo>
                        {
                            Id = s.Id,
                            Item = s,
                            Name = s.Name,
                            Selected = false
                        }));
                }
            }
            catch (Exception)
            {

            }
        }

        private void EnableDisableButtons()
        {
            if (!_initialized)
                return;
   
            // BuildValidations returns an empty dictionary, so Validate finds no errors and this
            // becomes true.
            CanExportResults = Validate();
        }

        public bool CanExportResults 
        {
            get { return _canExportResults; }
            set { Set(ref _canExportResults, value); }
        }

        public async void ExportResults()
        {
            Message = null;
            // Disabled at the start to block a second export while one is running, and enabled
            // again when it ends.
            CanExportResults = false;

            try
            {
                // Each ticked session becomes a selection carrying its id, type and name; with
                // none ticked an empty array is sent.
                var selections = Sessions.Where(s => s.Selected)
                    .Select(s => new FiaIkrResultSelection() { Id = s.Id, Type = s.Item.Type, Name = s.Name }).ToArray();

                var result = await _timingServiceClient.ExportFiaIkrResults(_eventId, selections);

                if (!result.Success)
                {
                    Message = "Export failed, please retry. Error " + result.Error;
                    return;
                }

                try
                {
                    // Opens the folder the service reports, only if it exists; any error from
                    // starting it is ignored so the save is still reported as complete.
                    if (Directory.Exists(result.FilesPath))
                        Process.Start(new ProcessStartInfo(result.FilesPath) { UseShellExecute = true });
                }
                catch { }

                Message = "Save complete";
            }
            catch(Exception ex){ 
                Message = "Export failed, please retry. Error " + ex.Message;
            }
            finally
            {
                // Runs on every exit, including the early return after a failed result, so the
                // export action is enabled again.
                EnableDisableButtons();
            }
        }

        private void Close()
        {
            IsOpen = false;
        }

        #region  IDataErrorInfo  

        private Dictionary<string, Func<string>> BuildValidations()
        {
            return new Dictionary<string, Func<string>>();
        }

        public string this[string columnName]
        {
            get
            {
                Func<string> func;

                // Before Show finishes, or for a property with no validation, no error is
                // reported.
                if (!_initialized || !_validations.TryGetValue(columnName, out func))
                    return (null);

                return (func());
            }
        }

        public bool Validate()
        {
            // Each validation runs once, and a property with an error is raised as changed so
            // bound views ask the indexer again. Returns true when no validation returns an error.
            var errors = _validations.Select(x => new { Property = x.Key, Error = x.Value() })
                .Where(x => x.Error != null).ToList();

            foreach(var e in errors)
                NotifyOfPropertyChange(e.Property);

            return (errors.Count == 0);
        }

        public string Error
        {
            get { return (null); }
        }

        #endregion
    }
}
