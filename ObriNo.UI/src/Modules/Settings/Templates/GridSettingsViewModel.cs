/*
 * Holds one group's grid settings: group name, heats per driver, maximum on grid and whether
 * groups stay together. Only a group name change that Set reports as a change invokes the owner's
 * callback. The numeric and flag settings update through Set alone and never notify the owner.
 */
using System;
using ObriNo.Core.UI.Infrastructure;

namespace ObriNo.UI.Modules.Settings.Templates
{
    public class GridSettingsViewModel : NotifyObject
    {
        private readonly Action _valueChanged;
        private string _groupName;
        private int _heatsPerDriver;
        private int _maxOnGrid;
        private bool _keepGroupsTogether;

        /// <summary>
        /// Only the group name is initialised; the counts start at 0 and KeepGroupsTogether starts
        /// false.
        /// </summary>
        public GridSettingsViewModel(Action valueChanged)
        {
            _valueChanged = valueChanged;
            _groupName = "";
        }

        public string GroupName
        {
            get => _groupName;
            set
            {
                if (Set(ref _groupName, value))
                {
                    _valueChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// No callback here, so edits to this or the two settings below do not reach the owner.
        /// </summary>
        public int HeatsPerDriver
        {
            get => _heatsPerDriver;
            set => Set(ref _heatsPerDriver, value);
        }

        public int MaxOnGrid
        {
            get => _maxOnGrid;
            set => Set(ref _maxOnGrid, value);
        }

        public bool KeepGroupsTogether
        {
            get => _keepGroupsTogether;
            set => Set(ref _keepGroupsTogether, value);
        }
    }
}
