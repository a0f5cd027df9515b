/*
 * Backs the edit screen for one point scheme. It holds the scheme's name, type, flags, the
 * exclusion, DNS and DNF point texts, and 75 score rows, and it validates them through
 * IDataErrorInfo. On activation it either resets to a blank new scheme or loads an existing one
 * from the timing service. It then listens for update notifications about that scheme.
 * `_originalState` holds the last loaded copy, and CanSave compares the edits against it. Save
 * sends the scores as a trimmed list to either the add or the update call, then refreshes from the
 * service's answer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ObriNo.Core.Extensions;
using ObriNo.UI.CommonViewModels;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using Caliburn.Micro;

namespace ObriNo.UI.Modules.Settings.Points
{
    public class PointDetailsViewModel : ScreenEx, IDataErrorInfo
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private string _dnfPoints;
        private string _dnsPoints;
        private string _excludedPoints;
        private bool _isArchived;
        private bool _membersOnlyScore;
        /// <summary>
        /// Snapshot of the scheme as last received from the service. Null means the scheme has not
        /// been saved yet, so Save adds a new scheme instead of updating one. CanSave compares the
        /// current values with this snapshot.
        /// </summary>
        private PointSchemeInfo _originalState;
        private IDisposable _pointSchemeChangedSubscription;
        /// <summary>
        /// Zero selects the blank new-scheme path in OnActivate. A successful add replaces it with
        /// the id the service returns.
        /// </summary>
        private int _pointSchemeId;
        private string _pointSchemeName;
        private SelectionItem<PointSchemeTypeInfo> _selectedPointSchemeType;

        public PointDetailsViewModel(int pointSchemeId, ITimingServiceClient timingServiceClient)
        {
            _pointSchemeId = pointSchemeId;
            _timingServiceClient = timingServiceClient;
            // One selection entry for each enum value, with the enum's numeric value as Id and its
            // Description() text as Name.
            PointSchemeTypes = new BindableCollection<SelectionItem<PointSchemeTypeInfo>>(Enum.GetValues(typeof(PointSchemeTypeInfo)).Cast<PointSchemeTypeInfo>().Select(x => new SelectionItem<PointSchemeTypeInfo>
            {
                Item = x,
                Name = x.Description(),
                Id = (int) x
            }));
            // A fixed set of rows for positions 1 to 75. Each row's ValueChanged callback raises
            // CanSave, so editing a single score refreshes the save state.
            Scores = new BindableCollection<ScoreViewModel>(Enumerable.Range(1, 75).Select(x => new ScoreViewModel
            {
                Position = x,
                Points = string.Empty,
                OriginalPoints = string.Empty,
                ValueChanged = () => NotifyOfPropertyChange("CanSave")
            }));
        }

        public IObservableCollection<SelectionItem<PointSchemeTypeInfo>> PointSchemeTypes { get; }

        public IObservableCollection<ScoreViewModel> Scores { get; }

        public string PointSchemeName
        {
            get => _pointSchemeName;
            set
            {
                // Each editable setter also raises CanSave, because CanSave reads every one of
                // these properties.
                Set(ref _pointSchemeName, value, nameof(PointSchemeName));
                NotifyOfPropertyChange("CanSave");
            }
        }

        public SelectionItem<PointSchemeTypeInfo> SelectedPointSchemeType
        {
            get => _selectedPointSchemeType;
            set
            {
                Set(ref _selectedPointSchemeType, value, nameof(SelectedPointSchemeType));
                NotifyOfPropertyChange("CanSave");
            }
        }

        public bool IsNew { get; set; }

        public bool IsArchived
        {
            get => _isArchived;
            set
            {
                Set(ref _isArchived, value, nameof(IsArchived));
                NotifyOfPropertyChange("CanSave");
            }
        }

        public bool MembersOnlyScore
        {
            get => _membersOnlyScore;
            set
            {
                Set(ref _membersOnlyScore, value, nameof(MembersOnlyScore));
                NotifyOfPropertyChange("CanSave");
            }
        }

        public string ExcludedPoints
        {
            get => _excludedPoints;
            set
            {
                Set(ref _excludedPoints, value, nameof(ExcludedPoints));
                NotifyOfPropertyChange("CanSave");
            }
        }

        public string DnsPoints
        {
            get => _dnsPoints;
            set
            {
                Set(ref _dnsPoints, value, nameof(DnsPoints));
                NotifyOfPropertyChange("CanSave");
            }
        }

        public string DnfPoints
        {
            get => _dnfPoints;
            set
            {
                Set(ref _dnfPoints, value, nameof(DnfPoints));
                NotifyOfPropertyChange("CanSave");
            }
        }

        public bool CanSave
        {
            get
            {
                // A name that is not blank and a selected type are both required before anything
                // can be saved.
                if (!string.IsNullOrWhiteSpace(PointSchemeName) &&
                    SelectedPointSchemeType != null)
                {
                    if (_originalState != null)
                    {
                        // An invalid text field is treated here as unchanged, so only valid edits
                        // enable saving. When every field matches the snapshot, the result falls
                        // back to the scores. For example, if only position 3 changed from "" to
                        // "abc", that row is invalid and the result is false. If it changed to
                        // "12" instead, the result is true.
                        if (PointSchemeName == _originalState.PointSchemeName &&
                            SelectedPointSchemeType.Item == _originalState.PointSchemeType &&
                            IsArchived == _originalState.IsArchived &&
                            MembersOnlyScore == _originalState.MembersOnlyScore &&
                            (ExcludedPoints == _originalState.ExclusionPoints || !IsValid(ExcludedPoints)) &&
                            (DnfPoints == _originalState.DnfPoints || !IsValid(DnfPoints)) &&
                            (DnsPoints == _originalState.DnsPoints || !IsValid(DnsPoints)))
                            return Scores.Any(x => x.IsValid && x.OriginalPoints != x.Points);
                        return true;
                    }

                    // A scheme with no snapshot has nothing to compare against, so a name and a
                    // type are enough.
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// IDataErrorInfo lookup keyed by the bound property name. It returns null when that
        /// property is valid or has no rule.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                switch (columnName)
                {
                    case "PointSchemeName":
                        if (string.IsNullOrWhiteSpace(PointSchemeName))
                            return "Please enter name";
                        break;

                    case "ExcludedPoints":
                        if (!IsValid(ExcludedPoints))
                            return "Excluded points are not valid";
                        break;

                    case "DnsPoints":
                        if (!IsValid(DnsPoints))
                            return "DNS points are not valid";
                        break;

                    case "DnfPoints":
                        if (!IsValid(DnfPoints))
                            return "DNF points are not valid";
                        break;
                }

                return null;
            }
        }

        public string Error => null;

        /// <summary>
        /// Matches exactly one bracketed token, case-insensitively, optionally followed by + or -
        /// and a whole number. For example, "[Grid] + 3" and "[lastfin]-1" match, while "[grid]*2"
        /// and "[grid]1.5" do not.
        /// </summary>
        public static readonly Regex PointsFormulaRegex = new Regex(@"^(\[grid\]|\[pp\]|\[cls\]|\[members\]|\[maxheatgrid\]|\[lastfin\])(\s*[\+\-]\s*(\d+))?$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Blank text counts as valid, so every points field is optional. Plain numbers are checked
        /// with double.TryParse, which uses the current culture.
        /// </summary>
        public static bool IsValid(string points)
        {
            return string.IsNullOrWhiteSpace(points) ||
                   double.TryParse(points, out var _) ||
                   PointsFormulaRegex.IsMatch(points);
        }

        /// <summary>
        /// Runs as async void, so the update subscription is only created after any load has
        /// finished.
        /// </summary>
        protected override async void OnActivate()
        {
            if (_pointSchemeId == 0)
            {
                _originalState = null;
                IsNew = true;
                // Each setter raises CanSave. With `_originalState` null, the screen becomes
                // savable as soon as a name is entered.
                PointSchemeName = string.Empty;
                SelectedPointSchemeType = PointSchemeTypes.FirstOrDefault(x => x.Item == PointSchemeTypeInfo.Standard);
                IsArchived = false;
                MembersOnlyScore = false;
                ExcludedPoints = string.Empty;
                DnsPoints = string.Empty;
                DnfPoints = string.Empty;

                foreach (var score in Scores)
                {
                    score.Points = string.Empty;
                    score.OriginalPoints = string.Empty;
                }
            }
            else
            {
                await LoadPoints();
            }

            // The filter reads `_pointSchemeId` on every notification, so after an add assigns a
            // new id, updates for that id get through. An update overwrites any unsaved edits and
            // the snapshot.
            _pointSchemeChangedSubscription = _timingServiceClient
                .PointSchemeUpdated
                .Where(x => x.PointSchemeId == _pointSchemeId)
                .Subscribe(x => { UpdateState(x.NewPointSchemeInfo); });

            base.OnActivate();
        }

        /// <summary>
        /// If the call fails, the current values and snapshot stay as they are.
        /// </summary>
        private async Task LoadPoints()
        {
            var result = await _timingServiceClient.GetPointScheme(_pointSchemeId);
            if (result.Success)
            {
                UpdateState(result.PointScheme);
            }
        }

        private void UpdateState(PointSchemeInfo pointScheme)
        {
            // The snapshot is assigned first, so the CanSave notifications raised by the setters
            // below already compare against the new values.
            _originalState = pointScheme;
            IsNew = pointScheme.PointSchemeId == 0;
            PointSchemeName = pointScheme.PointSchemeName;
            SelectedPointSchemeType = PointSchemeTypes.FirstOrDefault(x => x.Item == pointScheme.PointSchemeType);
            IsArchived = pointScheme.IsArchived;
            MembersOnlyScore = pointScheme.MembersOnlyScore;
            ExcludedPoints = pointScheme.ExclusionPoints;
            DnfPoints = pointScheme.DnfPoints;
            DnsPoints = pointScheme.DnsPoints;

            // Position N takes the scheme's entry N-1, and missing or null entries become empty.
            // For example, a scheme with 3 scores fills positions 1 to 3 and clears positions 4 to
            // 75. Points and OriginalPoints are set equal, so the rows count as unchanged.
            foreach (var score in Scores)
            {
                var points = pointScheme.Scores.Length >= score.Position
                    ? pointScheme.Scores[score.Position - 1]
                    : string.Empty;
                if (points == null) points = string.Empty;
                score.Points = points;
                score.OriginalPoints = points;
            }
        }

        protected override void OnDeactivate(bool close)
        {
            base.OnDeactivate(close);

            // Cleared so that the next activation subscribes afresh.
            _pointSchemeChangedSubscription.SafeDispose();
            _pointSchemeChangedSubscription = null;
        }

        public async void Save()
        {
            try
            {
                // Builds a list that ends at the last non-blank score, with null filling gaps. For
                // example, "25" at position 1 and "18" at position 3 give [ "25", null, "18" ],
                // and trailing blanks are left out.
                var scores = new List<string>();

                for (short i = 1; i <= Scores.Count; i++)
                {
                    var points = Scores[i - 1].Points;
                    if (!string.IsNullOrWhiteSpace(points))
                    {
                        while (scores.Count < i)
                        {
                            scores.Add(null);
                        }

                        scores[i - 1] = points;
                    }
                }

                bool success;

                // No snapshot means the scheme was never saved, so it is added.
                if (_originalState == null)
                {
                    var result = await _timingServiceClient.AddPointScheme(PointSchemeName, SelectedPointSchemeType.Item,
                        IsArchived, MembersOnlyScore, ExcludedPoints, DnsPoints, DnfPoints,
                        scores.ToArray());
                    success = result.Success;
                    if (success)
                    {
                        if (result.PointSchemeId != null)
                        {
                            // After an add, the scheme is reloaded by its new id. This sets
                            // `_originalState`, so later saves take the update path.
                            _pointSchemeId = result.PointSchemeId.Value;
                            await LoadPoints();
                        }
                    }
                }
                else
                {
                    var result = await _timingServiceClient.UpdatePointScheme(_pointSchemeId, PointSchemeName,
                        SelectedPointSchemeType.Item, IsArchived, MembersOnlyScore, ExcludedPoints, DnsPoints,
                        DnfPoints, scores.ToArray());

                    success = result.Success;
                    // The scheme info returned by the update becomes the new snapshot and refills
                    // every field.
                    UpdateState(result.PointSchemeInfo);
                }

                if (success)
                    NotifyOfPropertyChange("CanSave");
                else
                    System.Windows.MessageBox.Show("The points scheme could not be saved.");
            }
            catch (Exception)
            {
                // Any exception from the calls above leads to the same message as a reported
                // failure.
                System.Windows.MessageBox.Show("The points scheme could not be saved.");
            }
        }
    }
}
