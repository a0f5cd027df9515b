/*
 * Lets the user attach race classes to an event from a left-side flyout. Show loads all race
 * classes and championships from the timing service. It keeps only the classes that none of the
 * event's championships already uses, and wraps each one in a selection row offering "<None>" plus
 * that class's championships. Save sends the ticked rows, with their chosen championship, to the
 * service and closes the flyout on success; otherwise it puts the error in Message. Show must run
 * before Save, because Save reads the event that Show stores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.CommonViewModels;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using Caliburn.Micro;
using MahApps.Metro.Controls;

namespace ObriNo.UI.Modules.Events.Flyouts
{
    public class AddClassFlyoutViewModel : FlyoutBaseViewModel, IAddClassFlyoutViewModel
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private string _message;
        /// <summary>
        /// Set by Show and read by Save for the event id.
        /// </summary>
        private EventInfo _eventInfo;

        public AddClassFlyoutViewModel(ITimingServiceClient timingServiceClient)
            : base("AddClassToEvent", "Add class", Position.Left)
        {
            _timingServiceClient = timingServiceClient;
            Classes = new BindableCollection<RaceClassSelectionViewModel>();
        }

        public IObservableCollection<RaceClassSelectionViewModel> Classes { get; private set; }

        public string Message
        {
            get { return _message; }
            set { Set(ref _message, value, "Message"); }
        }

        public async Task Show(EventInfo eventInfo)
        {
            _eventInfo = eventInfo;
            // Cleared first so a reopened flyout drops the rows of the previous event; if loading
            // fails, the list stays empty.
            Classes.Clear();

            try
            {
                var getClassesResult = await _timingServiceClient.GetRaceClasses(false);
                if (getClassesResult.Success)
                {
                    var champsResult = await _timingServiceClient.GetChampionships(false);
                    // Groups championships by class id, so championships A and B for class 3 give
                    // the entry 3 -> [A, B]. If the championship call fails, the classes still
                    // appear, each with only "<None>" to choose.
                    var classChamps = champsResult.Success
                        ? champsResult.Championships.ToLookup(x => x.RaceClass.RaceClassId).ToDictionary(
                            x => x.Key, x => x.ToList())
                        : new Dictionary<int, List<ChampionshipInfo>>();

                    // A class is kept only when no championship of the event belongs to it. For
                    // example, if the event's championships are for classes 1 and 2, class 3 is
                    // listed but class 2 is not.
                    var unassignedClasses = getClassesResult.Classes.Where(cls => eventInfo.Championships.All(c => c.RaceClass.RaceClassId != cls.RaceClassId));
                    foreach (var cls in unassignedClasses)
                    {
                        List<ChampionshipInfo> clsChamps;
                        Classes.Add(new RaceClassSelectionViewModel(cls,
                            classChamps.TryGetValue(cls.RaceClassId, out clsChamps) ? clsChamps : new List<ChampionshipInfo>()));
                    }
                }
            }
            catch (Exception) { }

            // Reached even when loading threw, because the exception is swallowed, so the flyout
            // can open with an empty list.
            IsOpen = true;
        }

        public async Task Save()
        {
            try
            {
                var selectedClasses = Classes.Where(c => c.Selected).ToList();
                // Nothing is sent when no row is ticked; the flyout stays open with the message.
                if (!selectedClasses.Any())
                {
                    Message = "No class(es) selected!";
                    return;
                }

                // The "<None>" row has no Item, so it sends a null ChampionshipId; any other row
                // sends its championship's id.
                var addClassesResult = await _timingServiceClient.AddClassesToEvent(_eventInfo.EventId, selectedClasses.Select(c => new RaceClassSelectionDto
                {
                    RaceClassId = c.RaceClassId,
                    ChampionshipId = c.SelectedChamp.Item == null ? (int?)null : c.SelectedChamp.Id,
                }).ToArray());
                if (!addClassesResult.Success)
                {
                    Message = $"Failed to update event. {addClassesResult.Error}";
                    return;
                }

                // Closes only after the service reports success, so an error Message stays visible
                // while the flyout is open.
                IsOpen = false;
            }
            catch (Exception ex)
            {
                Message = $"Failed to update event. {ex.Message}";
            }
        }

        /// <summary>
        /// One row per unassigned class: Selected marks the row for Save, and SelectedChamp chooses
        /// which championship to link.
        /// </summary>
        public class RaceClassSelectionViewModel : NotifyObject
        {
            private readonly RaceClassInfo _raceClassInfo;
            private SelectionItem<ChampionshipInfo> _selectedChamp;
            private bool _selected;

            public RaceClassSelectionViewModel(RaceClassInfo raceClassInfo, List<ChampionshipInfo> clsChamps)
            {
                _raceClassInfo = raceClassInfo;
                // The "<None>" placeholder, with Id 0 and no Item, is always first, so
                // FirstOrDefault below makes it the default choice.
                Champs = new BindableCollection<SelectionItem<ChampionshipInfo>>(new[]
                {
                    new SelectionItem<ChampionshipInfo>
                    {
                        Id = 0,
                        Name = "<None>"
                    }
                }.Concat(clsChamps.Select(c => new SelectionItem<ChampionshipInfo>
                {
                    Id = c.ChampionshipId,
                    Name = c.ChampionshipName,
                    Item = c
                })));
                SelectedChamp = Champs.FirstOrDefault();
            }

            public int RaceClassId => _raceClassInfo.RaceClassId;
            public string ClassName => _raceClassInfo.Name;
            public IObservableCollection<SelectionItem<ChampionshipInfo>> Champs { get; private set; }

            public bool Selected
            {
                get { return _selected; }
                set { Set(ref _selected, value, "Selected"); }
            }

            public SelectionItem<ChampionshipInfo> SelectedChamp
            {
                get { return _selectedChamp; }
                set { Set(ref _selectedChamp, value, "SelectedChamp"); }
            }
        }
    }
}
