/*
 * Final step of the standard event template sequence. It shows the class groups passed in, lets
 * the user reorder them, and lets them pick a format per group. Initialize must be awaited first:
 * it loads the format choices from the timing service and shares that one list with every group
 * row. MoveUp and MoveDown reorder Groups in place. CreateGroups returns the underlying
 * ClassGroupInfo objects in their current order, carrying any edits made through the rows.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Caliburn.Micro;
using ObriNo.Core.Enums;
using ObriNo.Core.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Dto.Import;
using ObriNoService.Contracts.Command.Templates;

namespace ObriNo.UI.Modules.Events.Templates.Standard
{
    public class StandardEventTemplateStep2ViewModel : NotifyObject, IStandardTemplateStepViewModel
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private IEnumerable<ClassFormatViewModel> _classFormats;
        private ClassGroupViewModel _selectedGroup;

        public StandardEventTemplateStep2ViewModel(ITimingServiceClient timingServiceClient)
        {
            _timingServiceClient = timingServiceClient;
            Groups = new BindableCollection<ClassGroupViewModel>();
        }

        public async Task Initialize(ClassGroupInfo[] groups)
        {
            // Formats load before Groups is rebuilt, so each new row gets the finished list;
            // calling again reloads the formats and replaces all rows.
            _classFormats = await LoadClassFormats();
            Groups.Clear();
            Groups.AddRange(groups.Select(grp => new ClassGroupViewModel { Group = grp, ClassFormats = _classFormats}));
        }

        public IObservableCollection<ClassGroupViewModel> Groups { get; }

        public ClassGroupViewModel SelectedGroup
        {
            get => _selectedGroup;
            set
            {
                Set(ref _selectedGroup, value, nameof(SelectedGroup));
                // Re-raises CanMoveUp and CanMoveDown so bound buttons re-evaluate whenever the
                // selection changes.
                SetButtonStates();
            }
        }

        private void SetButtonStates()
        {
            NotifyOfPropertyChange(nameof(CanMoveUp));
            NotifyOfPropertyChange(nameof(CanMoveDown));
        }

        /// <summary>
        /// Both move guards only check that something is selected; the bounds checks happen inside
        /// MoveUp and MoveDown.
        /// </summary>
        public bool CanMoveUp => SelectedGroup != null;

        public void MoveUp()
        {
            var item = SelectedGroup;
            var index = Groups.IndexOf(item);
            // IndexOf gives -1 for an item not in the list, so this stops both the first row and
            // an absent item.
            if (index < 1)
                return;
            MoveItem(item, index - 1);
        }

        public bool CanMoveDown => SelectedGroup != null;

        public void MoveDown()
        {
            var item = SelectedGroup;
            var index = Groups.IndexOf(item);
            // The last row does not move; for example, with 3 groups, index 2 returns here.
            if (index >= Groups.Count - 1)
                return;
            MoveItem(item, index + 1);
        }

        private void MoveItem(ClassGroupViewModel item, int newIndex)
        {
            // Remove then Insert at newIndex; moving index 2 up removes it and inserts at 1.
            // Reassigning SelectedGroup keeps the row selected and refreshes the button states.
            Groups.Remove(item);
            Groups.Insert(newIndex, item);
            SelectedGroup = item;
        }

        public bool CanGoForward => true;
        public bool IsFirstStep => false;
        public bool IsLastStep => true;

        private async Task<IEnumerable<ClassFormatViewModel>> LoadClassFormats()
        {
            var formats = new List<ClassFormatViewModel>();
            var result = await _timingServiceClient.Templates.GetEventTemplates(false);
            // A failed service call yields an empty list, without even the two built-in choices.
            if (!result.Success) return formats;
            formats.Add(new ClassFormatViewModel(ClassGroupFormatInfo.TotalTime, -1, "No template"));
            formats.Add(new ClassFormatViewModel(ClassGroupFormatInfo.Heats, -2, "Heats"));
            // After the built-in entries with ids -1 and -2, there is one entry per template whose
            // EventType is Heats, keyed by the template Id.
            formats.AddRange(result.Templates.Where(t => t.EventType == EventType.Heats).Select(t => new ClassFormatViewModel(ClassGroupFormatInfo.TotalTime, t.Id, t.Name)));
            return formats;
        }

        public ClassGroupInfo[] CreateGroups()
        {
            // These are the same ClassGroupInfo instances the rows wrap, so NumberOfHeats edits
            // are included.
            return Groups.Select(x => x.Group).ToArray();
        }

        public class ClassGroupViewModel : NotifyObject
        {
            public ClassGroupInfo Group { get; set; }

            public IEnumerable<ClassFormatViewModel> ClassFormats { get; set; }

            public string Name => Group.Name;
            public string ClassCodes => Group.ClassCodes;

            public int NumberOfHeats
            {
                get => Group.NumberOfHeats;
                set
                {
                    // Writes straight through to the wrapped Group, so there is no separate copy
                    // to sync.
                    Group.NumberOfHeats = value;
                    NotifyOfPropertyChange(nameof(NumberOfHeats));
                }
            }

            /// <summary>
            /// Picks the format whose TemplateId matches the group's, else the first one; with an
            /// empty ClassFormats the result is null. Being computed, it raises no change
            /// notification.
            /// </summary>
            public ClassFormatViewModel SelectedClassFormat => 
                ClassFormats.FirstOrDefault(f => f.TemplateId == Group.TemplateId) ?? ClassFormats.FirstOrDefault();
        }
    }
}
