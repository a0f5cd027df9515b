/*
 * Gathers the details for a new event in the first step of the standard template: its name, start
 * date and time, track and promoter, championship round, result publishing and a list of race
 * classes. Initialize resets the name and start time, then loads tracks, promoters, championships
 * and classes from the timing service in turn. AddClass wraps the picked class in a
 * RaceClassSelection with its own group key. GroupClasses, SplitClasses and RemoveClass then act
 * on the checked entries and refresh the grouped view. CreateGroups turns each group into a
 * ClassGroupInfo for the next step, and the indexer reports validation messages for the name and
 * round number.
 */
using ObriNo.Core.Extensions;
using ObriNo.UI.CommonViewModels;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using Caliburn.Micro;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using ObriNo.Core.UI.Infrastructure;

namespace ObriNo.UI.Modules.Events.Templates.Standard
{
  public class StandardEventTemplateStep1ViewModel : NotifyObject, IDataErrorInfo, IStandardTemplateStepViewModel
  {
    /// <summary>
    /// Backing list behind RaceClassSelections; the operations below change this list and then
    /// refresh the view.
    /// </summary>
    private readonly IObservableCollection<RaceClassSelection> _raceClassSelections;
    private readonly ITimingServiceClient _timingServiceClient;
    /// <summary>
    /// Championships keyed by race class id, built in LoadClasses and read by AddClass; it is null
    /// when the championship request is unsuccessful.
    /// </summary>
    private ILookup<int, ChampionshipInfo> _champsLookup;
    private string _eventName;
    private DateTime _eventStartDateTime;
    private PromoterListInfo _selectedPromoter;
    private RaceClassInfo _selectedRaceClasse;
    private TrackInfo _selectedTrack;
    private bool _isChampRound;
    private Int16? _roundNumber;
    private bool _publishResult;
    private string _resultsEventCode;

    public StandardEventTemplateStep1ViewModel(ITimingServiceClient timingServiceClient)
    {
      _timingServiceClient = timingServiceClient;
      Tracks = new BindableCollection<TrackInfo>();
      Promoters = new BindableCollection<PromoterListInfo>();
      _raceClassSelections = new BindableCollection<RaceClassSelection>();
      // The default view over the selections groups entries by GroupKey, so classes that share a
      // key are shown together; any group descriptions already on that view are cleared first.
      RaceClassSelections = CollectionViewSource.GetDefaultView(_raceClassSelections);
      RaceClassSelections.GroupDescriptions.Clear();
      RaceClassSelections.GroupDescriptions.Add(new PropertyGroupDescription() { PropertyName = "GroupKey" });
      RaceClasses = new BindableCollection<RaceClassInfo>();
    }

    public string EventName
    {
      get => _eventName;
      set => Set(ref _eventName, value);
    }

    public DateTime EventStartDateTime
    {
      get => _eventStartDateTime;
      set
      {
        // EventStartDate and EventStartTime are derived from this value, so both are re-raised
        // whenever it changes.
        Set(ref _eventStartDateTime, value);
        NotifyOfPropertyChange("EventStartDate");
        NotifyOfPropertyChange("EventStartTime");
      }
    }

    public DateTime EventStartDate
    {
      get => EventStartDateTime.Date;
      // Adds the current time of day to the given value, so a date picker value at midnight keeps
      // the existing start time.
      set => EventStartDateTime = value.Add(EventStartDateTime.TimeOfDay);
    }

    public TimeSpan EventStartTime
    {
      get => EventStartDateTime.TimeOfDay;
      // Keeps the date and replaces the time; a span longer than a day would carry over into a
      // later date.
      set => EventStartDateTime = EventStartDateTime.Date.Add(value);
    }

    #region Tracks

    public IObservableCollection<TrackInfo> Tracks { get; }

    public TrackInfo SelectedTrack
    {
      get => _selectedTrack;
      set => Set(ref _selectedTrack, value);
    }

    #endregion Tracks

    #region Promoters

    public IObservableCollection<PromoterListInfo> Promoters { get; }

    public PromoterListInfo SelectedPromoter
    {
      get => _selectedPromoter;
      set => Set(ref _selectedPromoter, value);
    }

    public bool IsChampRound
    {
      get => _isChampRound;
      set
      {
        // The round number box's enabled state and its validation depend on this flag, so both are
        // re-raised.
        Set(ref _isChampRound, value);
        NotifyOfPropertyChange("EnableRoundNumber");
        NotifyOfPropertyChange("ChampRoundNumber");
      }
    }

    public bool EnableRoundNumber => IsChampRound;

    /// <summary>
    /// Parsed form of the round number that is sent to the service when the event is created.
    /// </summary>
    public short? ChampRoundNumberVal => _roundNumber;

    public string ChampRoundNumber
    {
      // Shows an empty string when no round number is set.
      get => $"{_roundNumber}";
      set
      {
        // Starts from the current value, so blank text clears the number, while text that doesn't
        // parse (such as "abc", or "40000", which exceeds the Int16 maximum of 32767) leaves the
        // previous number in place.
        Int16? rnd = _roundNumber;
        if (string.IsNullOrWhiteSpace(value))
        {
          rnd = null;
        }
        else
        {
          if (Int16.TryParse(value, out Int16 tmp))
            rnd = tmp;
        }
        Set(ref _roundNumber, rnd, "ChampRoundNumber");
        // The raw text typed as the round number is also copied into ResultsEventCode on every
        // edit.
        ResultsEventCode = value;
      }
    }

    public bool PublishResult
    {
      get => _publishResult;
      set
      {
        Set(ref _publishResult, value);
        NotifyOfPropertyChange("EnableResultsEventCode");
        NotifyOfPropertyChange("ResultsEventCode");
      }
    }

    public string ResultsEventCode
    {
      get => _resultsEventCode;
      set => Set(ref _resultsEventCode, value);
    }

    public bool EnableResultsEventCode => PublishResult;


    #endregion Promoters

    #region RaceClasses

    public IObservableCollection<RaceClassInfo> RaceClasses { get; }

    public RaceClassInfo SelectedRaceClasse
    {
      get => _selectedRaceClasse;
      set
      {
        Set(ref _selectedRaceClasse, value);
        NotifyOfPropertyChange("CanAddClass");
      }
    }

    /// <summary>
    /// The placeholder entry with id 0 can't be added.
    /// </summary>
    public bool CanAddClass => SelectedRaceClasse != null && SelectedRaceClasse.RaceClassId > 0;

    public ICollectionView RaceClassSelections { get; }

    /// <summary>
    /// Grouping and splitting both need at least two checked entries; removing needs exactly one.
    /// </summary>
    public bool CanGroupClasses => _raceClassSelections.Count(x => x.Selected) > 1;
    public bool CanSplitClasses => _raceClassSelections.Count(x => x.Selected) > 1;

    public bool CanRemoveClass => _raceClassSelections.Count(x => x.Selected) == 1;


    /// <summary>
    /// Forward is allowed once the name is non-blank, a track and a promoter are chosen and at
    /// least one class has been added.
    /// </summary>
    public bool CanGoForward =>  
      !string.IsNullOrWhiteSpace(EventName)
      && SelectedTrack != null
               && SelectedPromoter != null
               && _raceClassSelections.Any();

    public bool IsFirstStep => true;
    public bool IsLastStep => false;

    public ClassGroupInfo[] CreateGroups()
    {
      return _raceClassSelections
        .GroupBy(x => x.GroupKey)
        .Select(x =>
        {
          var classSelections = x.OrderBy(c => c.Sequence).ToArray();
          return new ClassGroupInfo()
          {
            Name = classSelections[0].GroupName,
            ClassCodes = string.Join(",", classSelections.Select(c => c.ClassCode)),
            GroupType = classSelections[0].SelectedGroupType,
            Sequence = classSelections[0].Sequence,
            Classes = classSelections.Select(c => new RaceClassSelectionDto()
            {
              RaceClassId = c.RaceClass.RaceClassId,
              ChampionshipId = c.SelectedChampionship?.Item?.RaceClass.RaceClassId == 0 ? null : c.SelectedChampionship?.Item?.ChampionshipId
            }).ToArray()
          };
        }).ToArray();
    }

    #endregion RaceClasses

    public async Task Initialize()
    {
      EventName = string.Empty;
      EventStartDateTime = DateTime.Now.RoundUp(15);

      // The loads run one after another, and each one catches its own exceptions, so a failure in
      // one still lets the next one run.
      await LoadTracks();
      await LoadPromoters();
      await LoadClasses();
    }

    private async Task LoadTracks()
    {
      try
      {
        // When the response is unsuccessful or the call throws, the existing track list and
        // selection are left unchanged.
        var tracksResponse = await _timingServiceClient.GetTracks();
        if (tracksResponse.Success)
        {
          Tracks.Clear();
          Tracks.AddRange(tracksResponse.Tracks.OrderBy(x => x.Name));
          // Preselects the first track in name order.
          SelectedTrack = Tracks.FirstOrDefault();
        }
      }
      catch (Exception)
      {
      }
    }

    private async Task LoadPromoters()
    {
      try
      {
        var proResponse = await _timingServiceClient.GetPromoters();
        if (proResponse.Success)
        {
          Promoters.Clear();
          Promoters.AddRange(proResponse.Promoters.OrderBy(x => x.Name));
          // Prefers the promoter flagged as default and otherwise takes the first one by name.
          SelectedPromoter = Promoters.FirstOrDefault(x => x.IsDefault) ?? Promoters.FirstOrDefault();
        }
      }
      catch (Exception)
      {
      }
    }

    private async Task LoadClasses()
    {
      try
      {
        var champsResponse = await _timingServiceClient.GetChampionships(false);
        // A failed championship response sets the lookup to null, which AddClass treats as having
        // no championships.
        _champsLookup = champsResponse.Success ? champsResponse.Championships.ToLookup(x => x.RaceClass.RaceClassId) : null;

        var classesResponse = await _timingServiceClient.GetRaceClasses(false);
        if (classesResponse.Success)
        {
          // Existing selections are cleared only when the class list has loaded, so a failed load
          // keeps what the user added.
          _raceClassSelections.Clear();
          RaceClasses.Clear();
          // The placeholder with id 0 leads the list and serves as the neutral choice that
          // CanAddClass and AddClass reject.
          RaceClasses.Add(new RaceClassInfo() { RaceClassId = 0, Name = "<select class to add>" });
          RaceClasses.AddRange(classesResponse.Classes);
          SelectedRaceClasse = RaceClasses.FirstOrDefault();
        }
      }
      catch (Exception)
      {
      }
    }

    public void AddClass()
    {
      // Ignores the request when no class is picked, when the placeholder is picked or when the
      // class is already in the list.
      if (SelectedRaceClasse == null ||
          SelectedRaceClasse.RaceClassId < 1 ||
          _raceClassSelections.Any(c => c.RaceClass.RaceClassId == SelectedRaceClasse.RaceClassId))
        return;


      var noneChamp = new[] { new SelectionItem<ChampionshipInfo>() { Name = "<none>" } };
      var champs = _champsLookup != null && _champsLookup.Contains(SelectedRaceClasse.RaceClassId)
        ? noneChamp.Concat(_champsLookup[SelectedRaceClasse.RaceClassId].Select(x => new SelectionItem<ChampionshipInfo>()
        {
          Item = x,
          Id = x.ChampionshipId,
          Name = x.ChampionshipName
        })).ToList()
        : (IEnumerable<SelectionItem<ChampionshipInfo>>)noneChamp;
      var vm = new RaceClassSelection()
      {
        RaceClass = SelectedRaceClasse,
        Championships = champs,
        SelectedChampionship = !IsChampRound || champs.Count(c => c.Id > 0) != 1 ? champs.FirstOrDefault() : champs.FirstOrDefault(c => c.Id > 0),
        SelectionChanged = ClassSelectionsChanged,
        GroupName = SelectedRaceClasse.Name,
        ClassCode = SelectedRaceClasse.Code,
        ClassName = SelectedRaceClasse.Name,
        GroupKey = Guid.NewGuid(),
        Sequence = 1,
        IsGrouped = false
      };
      _raceClassSelections.Add(vm);
      // Refreshes the view so the grouping is recomputed for the new entry.
      RaceClassSelections.Refresh();

      // Resets the picker to the placeholder after each add.
      SelectedRaceClasse = RaceClasses.FirstOrDefault();
    }

    private void ClassSelectionsChanged()
    {
      NotifyOfPropertyChange("CanGroupClasses");
      NotifyOfPropertyChange("CanSplitClasses");
      NotifyOfPropertyChange("CanRemoveClass");
    }

    public void GroupClasses()
    {
      var selected = _raceClassSelections.Where(x => x.Selected).ToList();
      // The target key is the one shared by most of the checked entries; on a tie the group met
      // first in list order wins, so checking two entries of group X and one of Y moves the Y
      // entry into X.
      var topGroup = selected.GroupBy(x => x.GroupKey).OrderByDescending(x => x.Count()).Select(x => x.Key).FirstOrDefault();
      // Class names are joined with "/", so classes named A and B form group "A/B".
      var groupName = string.Join("/", selected.Select(c => c.ClassName));
      var seq = 1;
      foreach (var newGroupSelection in selected)
      {
        newGroupSelection.GroupKey = topGroup;
        newGroupSelection.GroupName = groupName;
        newGroupSelection.Selected = false;
        newGroupSelection.IsGrouped = true;
        // Sequences run 1, 2, 3 … in list order, which sets the order CreateGroups uses.
        newGroupSelection.Sequence = seq++;
      }

      RaceClassSelections.Refresh();
      ClassSelectionsChanged();
    }

    public void SplitClasses()
    {
      var selected = _raceClassSelections.Where(x => x.Selected).ToList();
      // Each checked entry becomes its own group again, with a new key, its class name as the
      // group name and sequence 1.
      foreach (var newGroupSelection in selected)
      {
        newGroupSelection.GroupName = newGroupSelection.RaceClass.Name;
        newGroupSelection.GroupKey = Guid.NewGuid();
        newGroupSelection.Selected = false;
        newGroupSelection.IsGrouped = false;
        newGroupSelection.Sequence = 1;
      }

      RaceClassSelections.Refresh();
      ClassSelectionsChanged();
    }

    public void RemoveClass()
    {
      var selected = _raceClassSelections.Where(x => x.Selected).ToList();
      // Removes every checked entry; CanRemoveClass only enables this when exactly one is checked.
      _raceClassSelections.RemoveRange(selected);
      RaceClassSelections.Refresh();
      ClassSelectionsChanged();
    }

    #region IDataErrorInfo

    /// <summary>
    /// IDataErrorInfo indexer: a null result means the named property is valid.
    /// </summary>
    public string this[string columnName]
    {
      get
      {
        switch (columnName)
        {
          case "EventName":
            if (string.IsNullOrWhiteSpace(EventName)) return "Please enter a name for this event";
            break;
          case "ChampRoundNumber":
            if (IsChampRound && !_roundNumber.HasValue)
              return "Enter round number";
            break;
        }

        return null;
      }
    }

    public string Error => null;

    #endregion IDataErrorInfo
  }
}
