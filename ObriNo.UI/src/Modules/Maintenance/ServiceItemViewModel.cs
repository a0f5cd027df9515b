/*
 * Holds the bindable rows shown by the maintenance settings screen: service items, kart components
 * and mechanics. Each class derives from NotifyObject and routes its settable values through Set,
 * so bound views are notified when they change. MechanicViewModel fixes its id and archived flag
 * at construction, leaving only Name and Selected editable.
 */
using ObriNo.Core.UI.Infrastructure;
using ObriNoService.Contracts.Dto.Maintenance;

namespace ObriNo.UI.Modules.Maintenance
{
    public class ServiceItemViewModel : NotifyObject
    {
        private string _code;
        private ServiceIntervalTypeInfo _intervalType;
        private string _name;
        private int _serviceInterval;

        /// <summary>
        /// A plain auto-property that raises no change notification, unlike Code, Name and the
        /// interval members.
        /// </summary>
        public int ServiceItemId { get; set; }
        public string Code
        {
            get => _code;
            set => Set(ref _code, value);
        }
        public string Name
        {
            get => _name;
            set => Set(ref _name, value);
        }

        public ServiceIntervalTypeInfo IntervalType
        {
            get => _intervalType;
            set
            {
                Set(ref _intervalType, value);
            }
        }
        public int ServiceInterval
        {
            get => _serviceInterval;
            set
            {
                Set(ref _serviceInterval, value);
            }
        }
    }
    
    public class ComponentViewModel : NotifyObject
    {
        private string _code;
        private string _name;

        /// <summary>
        /// Set directly from KartComponentId during loading; like ServiceItemId, it raises no
        /// change notification.
        /// </summary>
        public int ComponentId { get; set; }
        public string Code
        {
            get => _code;
            set => Set(ref _code, value);
        }
        public string Name
        {
            get => _name;
            set => Set(ref _name, value);
        }
    }
    
    public class MechanicViewModel : NotifyObject
    {
        private bool _selected;
        private string _name;
        /// <summary>
        /// Every mechanic starts unselected. AddMechanic passes id 0 with an empty name for a new
        /// entry.
        /// </summary>
        public MechanicViewModel(int id, string name, bool archived)
        {
            Id = id;
            Name = name;
            Archived = archived;
            Selected = false;
        }

        public int Id { get; }
        public bool Archived { get; }
        public string Name
        {
            get => _name;
            set => Set(ref _name, value);
        }

        public bool Selected
        {
            get => _selected;
            set => Set(ref _selected, value);
        }
    }
}
