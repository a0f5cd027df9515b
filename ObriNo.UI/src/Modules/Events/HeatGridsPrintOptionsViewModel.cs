/*
 * Holds the choices for printing one event's heat grids: the class grouping, all heats or only the
 * remaining ones, and full grids in one of three layouts or summary grids. The constructor sets up
 * the layout list and the starting layout. Initialize must then run to fill the grouping list from
 * the timing service and set the defaults. Two pairs of boolean properties mirror each other.
 * GroupId turns the chosen grouping into the value callers read, with the all-classes entry mapped
 * to null.
 */
using ObriNo.Core.Enums;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.CommonViewModels;
using ObriNo.UI.CommonViews.Flyouts;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using Caliburn.Micro;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ObriNo.UI.Modules.Events
{
    public class HeatGridsPrintOptionsViewModel : NotifyObject, IPrintOptions
    {
        private readonly int _eventId;
        private readonly ITimingServiceClient _timingServiceClient;
        /// <summary>
        /// Grouping Id to preselect once Initialize has loaded the list; a value with no matching
        /// entry falls back to the all-classes entry.
        /// </summary>
        private readonly int _selectedGroupId;
        private SelectionItem _selectedGroup;
        private bool _printAllHeats;
        private bool _printFullGrids;
        private SelectionItem<GridReportFormat> _selectedGridFormat;

        public HeatGridsPrintOptionsViewModel(int eventId, ITimingServiceClient timingServiceClient, int selectedGroupId, GridReportFormat defaultFormat)
        {
            _eventId = eventId;
            _timingServiceClient = timingServiceClient;
            _selectedGroupId = selectedGroupId;
            Groups = new BindableCollection<SelectionItem>();
            GridFormats = new BindableCollection<SelectionItem<GridReportFormat>>
                              {
                                  new SelectionItem<GridReportFormat>
                                      {
                                          Name = "Full sheet",
                                          Item = GridReportFormat.GridFull
                                      },
                                  new SelectionItem<GridReportFormat>
                                      {
                                          Name = "Full sheet inverse",
                                          Item = GridReportFormat.GridFullInverse
                                      },
                                  new SelectionItem<GridReportFormat>
                                      {
                                          Name = "List",
                                          Item = GridReportFormat.GridList
                                      }
                              };
            // Picks the entry whose format equals defaultFormat; the fallback to the first entry
            // (Full sheet) means an unlisted format still leaves a selection, since the list here
            // is never empty.
            SelectedGridFormat = GridFormats.FirstOrDefault(x => x.Item == defaultFormat) ?? GridFormats.FirstOrDefault();
        }

        public IObservableCollection<SelectionItem> Groups { get; private set; }

        public SelectionItem SelectedGroup
        {
            get { return _selectedGroup; }
            set { Set(ref _selectedGroup, value, nameof(SelectedGroup)); }
        }

        public bool PrintAllHeats
        {
            get { return _printAllHeats; }
            set
            {
                // The mirrored property is announced only when Set reports a change, because
                // PrintRemainingHeats keeps no field of its own.
                if (Set(ref _printAllHeats, value, nameof(PrintAllHeats)))
                {
                    NotifyOfPropertyChange(nameof(PrintRemainingHeats));
                }
            }
        }

        public bool PrintRemainingHeats
        {
            get { return !PrintAllHeats; }
            // Writing here goes through PrintAllHeats, so the two stay opposite and both raise
            // change notifications.
            set { PrintAllHeats = !value; }
        }

        public bool PrintFullGrids
        {
            get { return _printFullGrids; }
            set
            {
                if (Set(ref _printFullGrids, value, nameof(PrintFullGrids)))
                {
                    NotifyOfPropertyChange(nameof(PrintSummaryGrids));
                    // FormatOptions is derived from PrintFullGrids, so it needs its own
                    // notification.
                    NotifyOfPropertyChange(nameof(FormatOptions));
                }
            }
        }

        public IObservableCollection<SelectionItem<GridReportFormat>> GridFormats { get; }

        /// <summary>
        /// True only while full grids are chosen.
        /// </summary>
        public bool FormatOptions => PrintFullGrids;

        public SelectionItem<GridReportFormat> SelectedGridFormat
        {
            get
            {
                return _selectedGridFormat;
            }
            set
            {
                Set(ref _selectedGridFormat, value, nameof(SelectedGridFormat));
            }
        }

        public bool PrintSummaryGrids
        {
            get { return !PrintFullGrids; }
            set { PrintFullGrids = !value; }
        }

        public async Task Initialize()
        {
            try
            {
                // A non-positive event Id skips loading and defaults entirely, leaving Groups
                // empty and both PrintAllHeats and PrintFullGrids false.
                if (_eventId > 0)
                {
                    // Populate event class list.
                    GetHeatGroupsArgs.Response groupsResponse = await _timingServiceClient.GetHeatGroups(_eventId);

                    if (groupsResponse.Success)
                    {
                        Groups.Clear();
                        // An entry with Id 0 stands for all classes and is placed first; each
                        // service grouping is represented by the Id of its first group.
                        Groups.AddRange(new[] { new SelectionItem() { Id = 0, Name = "<All classes>" } }.Concat(groupsResponse.Groupings.Select(x => new SelectionItem() { Id = x.Groups.Select(c => c.Id).First(), Name = string.Format(x.Name) })));
                        // Example: with _selectedGroupId 0, or an Id not among the groupings, the
                        // all-classes entry is selected.
                        SelectedGroup = Groups.FirstOrDefault(c => c.Id == _selectedGroupId) ?? Groups.First() ;
                    }

                    // Defaults.
                    PrintAllHeats = true;
                    // These defaults run even when the groups request reports failure; setting
                    // PrintSummaryGrids to true stores false in PrintFullGrids.
                    PrintSummaryGrids = true;
                }
            }
            catch (Exception)
            {
                // Fail silently.
            }
            
        }

        public bool IsValid => true;

        public int? GroupId
        {
            get
            {
                // The all-classes entry (Id 0) and no selection both yield null, so null means
                // every class; a grouping with Id 7 yields 7.
                if (SelectedGroup == null || SelectedGroup.Id <= 0)
                {
                    return null;
                }

                return SelectedGroup.Id;
            }

        }
    }
}
