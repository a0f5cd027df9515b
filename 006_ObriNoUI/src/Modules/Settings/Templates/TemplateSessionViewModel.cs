using System;
using System.Collections.Generic;
using System.Linq;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Dto.Template;

namespace ObriNo.UI.Modules.Settings.Templates
{
    /// <summary>
    /// One session of an event template. The name, session type, sequence and session group are
    /// edited here; every other value of the session's template is kept as loaded and saved back
    /// unchanged.
    /// </summary>
    public class TemplateSessionViewModel : TemplateItemViewModelBase
    {
        private readonly Action<ITemplateItemViewModel> _remove;
        private readonly Action<SessionTemplateInfo> _copy;
        private SessionTemplateInfo _session = new SessionTemplateInfo();
        private List<string> _otherSessionNames = new List<string>();
        private string _sessionName;
        private SessionTypeInfo _selectedSessionType;
        private double _sequence;
        private string _sessionGroupName;

        public TemplateSessionViewModel(List<SessionTypeInfo> sessionTypes, List<TrackInfo> tracks, List<PointSchemeInfo> pointSchemes,
            List<GridTypeInfo> gridTypes, List<GridTiebreakInfo> gridTiebreaks,
            Action<ITemplateItemViewModel> remove, Action<SessionTemplateInfo> copy)
        {
            SessionTypes = sessionTypes;
            Tracks = tracks;
            PointSchemes = pointSchemes;
            GridTypes = gridTypes;
            GridTiebreaks = gridTiebreaks;
            _remove = remove;
            _copy = copy;
        }

        public List<SessionTypeInfo> SessionTypes { get; }

        public List<TrackInfo> Tracks { get; }

        public List<PointSchemeInfo> PointSchemes { get; }

        public List<GridTypeInfo> GridTypes { get; }

        public List<GridTiebreakInfo> GridTiebreaks { get; }

        public override string Name => SessionName;

        public override double ItemSequence => Sequence;

        public string SessionName
        {
            get => _sessionName;
            set => Set(ref _sessionName, value);
        }

        public SessionTypeInfo SelectedSessionType
        {
            get => _selectedSessionType;
            set => Set(ref _selectedSessionType, value);
        }

        public double Sequence
        {
            get => _sequence;
            set => Set(ref _sequence, value);
        }

        public string SessionGroupName
        {
            get => _sessionGroupName;
            set => Set(ref _sessionGroupName, value);
        }

        public void Initialize(SessionTemplateInfo session, double sequence, List<string> otherSessionNames,
            List<CompetitorGroupTemplateViewModel> competitorGroups, List<string> sessionGroups, List<string> mergeNames)
        {
            _session = session;
            SessionName = session.Name;
            Sequence = sequence;
            SessionGroupName = session.Group;
            SelectedSessionType = SessionTypes.FirstOrDefault(t => t.SessionTypeId == session.SessionTypeId);
            PreActivate(otherSessionNames, competitorGroups, sessionGroups, mergeNames);
        }

        /// <summary>
        /// The loaded template with the edited values written over it.
        /// </summary>
        public SessionTemplateInfo ToSessionTemplateInfo()
        {
            _session.Name = SessionName;
            _session.Sequence = Sequence;
            _session.Group = SessionGroupName;
            if (SelectedSessionType != null)
            {
                _session.SessionTypeId = SelectedSessionType.SessionTypeId;
            }

            return _session;
        }

        public void Remove()
        {
            _remove(this);
        }

        /// <summary>
        /// Adds a copy of this session, named as a copy, to the template.
        /// </summary>
        public void Copy()
        {
            var copy = (SessionTemplateInfo)Newtonsoft.Json.JsonConvert.DeserializeObject(
                Newtonsoft.Json.JsonConvert.SerializeObject(ToSessionTemplateInfo()), typeof(SessionTemplateInfo));
            copy.Name = SessionName + " copy";
            copy.Sequence = null;
            _copy(copy);
        }

        protected override Dictionary<string, Func<string>> BuildValidators()
        {
            return new Dictionary<string, Func<string>>
            {
                {
                    nameof(SessionName), () => string.IsNullOrWhiteSpace(SessionName)
                        ? "A session name is required"
                        : _otherSessionNames.Contains(SessionName) ? "Another session has this name" : null
                },
                { nameof(SelectedSessionType), () => SelectedSessionType == null ? "A session type is required" : null }
            };
        }

        protected override void OnPreActivate(List<string> otherSessionNames, List<CompetitorGroupTemplateViewModel> competitorGroups,
            List<string> sessionGroups, List<string> mergeNames)
        {
            _otherSessionNames = otherSessionNames ?? new List<string>();
        }
    }
}
