/*
 * Drives a left-side flyout for putting competitors into a timing session. Show records the event,
 * session and optional kart, opens the flyout, then loads race classes and the event's existing
 * competitors from the timing service client. The user can type a new name and pick a class, which
 * SaveCompetitor sends as a fresh competitor. Or the user can pick an existing event competitor,
 * which AddCompetitorToSession sends with its existing id. Both paths reuse the ids captured by
 * the last Show, and a successful save clears the name and reloads the competitor list so the new
 * entry appears.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.Core.Extensions;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using Caliburn.Micro;
using MahApps.Metro.Controls;

namespace ObriNo.UI.Modules.Timing.Flyouts
{
    public class AddCompetitorFlyoutViewModel : FlyoutBaseViewModel, IAddCompetitorFlyoutViewModel
    {
        private readonly ITimingServiceClient _timingServiceClient;
        /// <summary>
        /// The event, session and kart ids are set only by Show and are read by every service call,
        /// so Show must run before either save path.
        /// </summary>
        private int _eventId;

        private int _sessionId;
        private string _competitorName;
        private RaceClassInfo _selectedClasse;
        private EventCompetitorViewModel _selectedEventCompetitor;
        private int? _kartId;

        public AddCompetitorFlyoutViewModel(ITimingServiceClient timingServiceClient)
            : base("AddCompetitor", "Add competitor", Position.Left)
        {
            _timingServiceClient = timingServiceClient;
            Karts = new BindableCollection<KartViewModel>();
            Classes = new BindableCollection<RaceClassInfo>();
            EventCompetitors = new BindableCollection<EventCompetitorViewModel>();
        }

        /// <summary>
        /// The flyout opens before the awaits, so classes and competitors from the previous Show
        /// stay visible until the new responses arrive, and they remain if a response fails.
        /// </summary>
        public async void Show(int eventId, int sessionId, int defaultClassId, int? kartId)
        {
            _eventId = eventId;
            _sessionId = sessionId;
            _kartId = kartId;
            CompetitorName = string.Empty;
            Karts.Clear();

            IsOpen = true;
            var classResponse = await _timingServiceClient.GetRaceClasses();
            if (classResponse.Success)
            {
                Classes.Clear();
                Classes.AddRange(classResponse.Classes);
            }

            // Falls back to the first loaded class when defaultClassId matches none, and to null
            // when the list is empty, which keeps CanSaveCompetitor false. For example, default 7
            // with classes 3 and 5 selects class 3.
            SelectedClasse =
                Classes.FirstOrDefault(x => x.RaceClassId == defaultClassId) ??
                Classes.FirstOrDefault();

            await LoadEventCompetitors();
        }

        /// <summary>
        /// On a failed response the previous list is kept. On success it is replaced with view
        /// models sorted by name.
        /// </summary>
        private async System.Threading.Tasks.Task LoadEventCompetitors()
        {
            var competitors = await _timingServiceClient.GetEventCompetitors(_eventId, 0);
            if (competitors.Success)
            {
                EventCompetitors.Clear();
                EventCompetitors.AddRange(competitors.Competitors.OrderBy(x => x.Name).Select(c => new EventCompetitorViewModel
                {
                    EventCompetitorId = c.EventCompetitorId,
                    RaceClassId = c.RaceClassId,
                    Number = c.Number,
                    Name = c.Name,
                    ClassCode = c.ClassCode,
                    SubClass = c.SubClass,
                    Info = c.Info
                }));
            }
        }

        public string CompetitorName
        {
            get => _competitorName;
            set
            {
                // An unchanged value returns early so no notices are raised. A real change also
                // re-raises CanSaveCompetitor, which Caliburn.Micro uses as the guard for
                // SaveCompetitor.
                if (value == _competitorName) return;
                _competitorName = value;
                NotifyOfPropertyChange(() => CompetitorName);
                NotifyOfPropertyChange(() => CanSaveCompetitor);
            }
        }

        public IObservableCollection<RaceClassInfo> Classes { get; private set; }

        public RaceClassInfo SelectedClasse
        {
            get => _selectedClasse;
            set
            {
                if (Equals(value, _selectedClasse)) return;
                _selectedClasse = value;
                NotifyOfPropertyChange(() => SelectedClasse);
                NotifyOfPropertyChange(() => CanSaveCompetitor);
            }
        }

        public IObservableCollection<KartViewModel> Karts { get; private set; }
        public async void SaveCompetitor()
        {
            // Passes null for the existing competitor id so a new competitor is created.
            // SelectedClasse is dereferenced here, so this relies on the guard keeping it
            // non-null.
            var result = await _timingServiceClient.AddCompetitor(_eventId, SelectedClasse.RaceClassId, CompetitorName, null, _sessionId, _kartId);
            if (result.Success)
            {
                CompetitorName = string.Empty;
                await LoadEventCompetitors();
            }
        }
        public bool CanSaveCompetitor
        {
            get
            {
                // A name made only of whitespace counts as empty.
                return !string.IsNullOrWhiteSpace(CompetitorName) && SelectedClasse != null;
            }
        }
        public IObservableCollection<EventCompetitorViewModel> EventCompetitors { get; private set; }

        public EventCompetitorViewModel SelectedEventCompetitor
        {
            get => _selectedEventCompetitor;
            set
            {
                if (Equals(value, _selectedEventCompetitor)) return;
                _selectedEventCompetitor = value;
                NotifyOfPropertyChange(() => SelectedEventCompetitor);
            }
        }

        /// <summary>
        /// The response is discarded, and neither the name field nor the competitor list is changed
        /// here.
        /// </summary>
        public async void AddCompetitorToSession(EventCompetitorViewModel ec)
        {
            await _timingServiceClient.AddCompetitor(_eventId, ec.RaceClassId, ec.Name, ec.EventCompetitorId, _sessionId, _kartId);
        }
    }
}
