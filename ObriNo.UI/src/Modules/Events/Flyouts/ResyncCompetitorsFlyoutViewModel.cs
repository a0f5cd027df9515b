/*
 * Drives a flyout that shows the competitor changes an import source reports for an event and lets
 * the user accept or reject each one. Show fetches the changes and the new or changed competitor
 * details, turns each change into a row, and keeps the details for SaveChanges. SaveChanges sends
 * every row with its accepted flag, plus the stored details, and closes the flyout on success. A
 * tri-state AcceptAll header and the rows stay in step through a callback each row holds and a way
 * of setting a row that does not fire that callback.
 */
using ObriNo.Core.Enums;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Command.Import;
using ObriNoService.Contracts.Dto.Import;
using Caliburn.Micro;
using MahApps.Metro.Controls;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ObriNo.UI.Modules.Events.Flyouts
{
    public class ResyncCompetitorsFlyoutViewModel : FlyoutBaseViewModel, IResyncCompetitorsFlyoutViewModel
    {
        private readonly ITimingServiceClient _timingServiceClient;

        private int _eventId;
        private bool _loading;

        private string _error;
        private string _message;
        private bool _showChanges;
        private int _newCompetitorCount;
        private bool? _acceptAll;
        /// <summary>
        /// Returned by FindImportChanges in Show and sent back unchanged in SaveChanges. It stays
        /// null if Show failed.
        /// </summary>
        private ImportEventCompetitorDetails[] _newOrChangedCompetitors;

        public ResyncCompetitorsFlyoutViewModel(ITimingServiceClient timingServiceClient) : base("ResyncCompetitors", "Resync competitors", Position.Left)
        {
            _timingServiceClient = timingServiceClient;

            Changes = new BindableCollection<CompetitorChangeViewModel>();
        }

        /// <summary>
        /// ShowLoading, ShowError, ShowMessage and ShowNewCompetitorsMessage are computed, so each
        /// backing setter raises their change as well.
        /// </summary>
        public bool Loading
        {
            get { return _loading; }
            set
            {
                Set(ref _loading, value);
                NotifyOfPropertyChange(nameof(ShowLoading));
            }
        }

        public bool ShowLoading => Loading;

        public string Error
        {
            get { return _error; }
            set
            {
                Set(ref _error, value);
                NotifyOfPropertyChange(nameof(ShowError));
            }
        }

        public bool ShowError => !string.IsNullOrWhiteSpace(Error);

        public string Message
        {
            get { return _message; }
            set
            {
                Set(ref _message, value);
                NotifyOfPropertyChange(nameof(ShowMessage));
            }
        }

        public bool ShowMessage => !string.IsNullOrWhiteSpace(Message);

        /// <summary>
        /// Null means the rows are mixed. A user setting it to null is stored as false, and every
        /// row is set to the same value.
        /// </summary>
        public bool? AcceptAll
        {
            get { return _acceptAll; }
            set
            {
                Set(ref _acceptAll, value ?? false);

                foreach (var c in Changes)
                {
                    // SetAccepted skips the row's callback, so OnChangeAcceptedChanged does not
                    // recount all rows once for every row changed here.
                    c.SetAccepted(value ?? false);
                }
            }
        }

        public IObservableCollection<CompetitorChangeViewModel> Changes { get; }

        public bool ShowChangesPanel
        {
            get => _showChanges;
            set
            {
                Set(ref _showChanges, value);
            }
        }

        public int NewCompetitorCount
        {
            get { return _newCompetitorCount; }
            set
            {
                Set(ref _newCompetitorCount, value);
                NotifyOfPropertyChange(nameof(ShowNewCompetitorsMessage));
            }
        }

        public bool ShowNewCompetitorsMessage => NewCompetitorCount > 0;

        /// <summary>
        /// Works out the header state from the rows: true or false when all rows agree, null when
        /// any two differ, and null when there are no rows. The field is written directly because
        /// going through the AcceptAll setter would push the value back onto every row.
        /// </summary>
        private void OnChangeAcceptedChanged(bool accepted)
        {
            bool? x = null;
            foreach (var c in Changes)
            {
                if (x == null)
                {
                    x = c.Acccepted;
                }
                else
                {
                    if (x != c.Acccepted)
                    {
                        x = null;
                        break;
                    }
                }
            }
            _acceptAll = x;
            NotifyOfPropertyChange(nameof(AcceptAll));
        }

        public async Task Show(int eventId)
        {
            _eventId = eventId;
            _newOrChangedCompetitors = null;
            Loading = true;
            Error = null;
            Message = null;
            Changes.Clear();
            ShowChangesPanel = false;
            IsOpen = true;
            // No exception handling here, so a thrown call ends the method before Loading is
            // cleared.
            var resp = await _timingServiceClient.Import.FindImportChanges(eventId);

            if (resp.Success)
            {
                _newOrChangedCompetitors = resp.NewOrChangedCompetitors;
                if (resp.Changes.Any())
                {
                    // In each initializer Acccepted is set before AcceptedChanged is attached, so
                    // building the rows raises no callbacks and keeps the accepted flags the
                    // server sent.
                    Changes.AddRange(resp.Changes.Select(c => new CompetitorChangeViewModel
                    {
                        Type = c.Type,
                        ExternalId = c.ExternalId,
                        EventCompetitorId = c.EventCompetitorId,
                        CompetitorId = c.CompetitorId,

                        RaceClassId = c.RaceClassId,
                        RaceClassName = c.RaceClassName,

                        OriginalNumber = c.OriginalNumber,
                        OriginalName = c.OriginalName,
                        OriginalValue = c.OriginalValue,

                        NewValue = c.NewValue,

                        NewBookingHash = c.NewBookingHash,

                        Acccepted = c.Acccepted,

                        AcceptedChanged = OnChangeAcceptedChanged
                    }));
                    ShowChangesPanel = true;
                    // Only changes of type NewCompetitor are counted. The banner showing this
                    // count is visible only when it is above zero.
                    NewCompetitorCount = resp.Changes.Count(c => c.Type == ImportChangeType.NewCompetitor);
                    // The field is written directly so that the rows keep their own accepted
                    // flags. Going through the setter would reset them all to false.
                    _acceptAll = false;
                    NotifyOfPropertyChange(nameof(AcceptAll));
                }
                else
                {
                    Message = "No changes found";
                }
            }
            else
            {
                Error = resp.Error;
            }
            Loading = false;
        }
        /// <summary>
        /// Rejected rows are sent too, with Acccepted false, so the server gets the full list. If
        /// Show never succeeded, an empty array takes the place of the stored details.
        /// </summary>
        public async Task SaveChanges()
        {
            var resp = await _timingServiceClient.Import.ApplyCompetitorChanges(
                _eventId,
                Changes.Select(c => new ImportCompetitorChange
                {
                    Type = c.Type,
                    ExternalId = c.ExternalId,
                    EventCompetitorId = c.EventCompetitorId,
                    CompetitorId = c.CompetitorId,

                    RaceClassId = c.RaceClassId,
                    RaceClassName = c.RaceClassName,

                    OriginalNumber = c.OriginalNumber,
                    OriginalName = c.OriginalName,
                    OriginalValue = c.OriginalValue,

                    NewValue = c.NewValue,

                    Acccepted = c.Acccepted,

                    NewBookingHash = c.NewBookingHash
                }).ToArray(), _newOrChangedCompetitors ?? Array.Empty<ImportEventCompetitorDetails>());

            if (resp.Success)
            {
                IsOpen = false;
            }
            else
            {
                Error = resp.Error;
            }
        }

        /// <summary>
        /// One row per reported change. The fields are copied from the service's change record and
        /// copied back in SaveChanges.
        /// </summary>
        public class CompetitorChangeViewModel : NotifyObject
        {
            private bool _acccepted;

            public ImportChangeType Type { get; set; }
            public string ExternalId { get; set; }
            public int EventCompetitorId { get; set; }
            public int CompetitorId { get; set; }


            public int RaceClassId { get; set; }
            public string RaceClassName { get; set; }

            public string OriginalNumber { get; set; }

            public string OriginalName { get; set; }

            public string OriginalValue { get; set; }

            public string NewValue { get; set; }

            public int NewBookingHash { get; set; }

            /// <summary>
            /// A user-driven change goes through this setter and tells the parent through
            /// AcceptedChanged, so the header can be recalculated.
            /// </summary>
            public bool Acccepted
            {
                get { return _acccepted; }
                set
                {
                    Set(ref _acccepted, value);
                    if (AcceptedChanged != null)
                    {
                        AcceptedChanged(value);
                    }
                }
            }

            /// <summary>
            /// Sets the flag and notifies the view without calling AcceptedChanged. The AcceptAll
            /// setter uses it to update rows in bulk.
            /// </summary>
            public void SetAccepted(bool val)
            {
                _acccepted = val;
                NotifyOfPropertyChange(nameof(Acccepted));
            }

            public Action<bool> AcceptedChanged { get; set; }
        }
    }
}
