/*
 * Backs one official row of an event, letting the user pick an official and a role from two lists.
 * Assigning OfficialsSource or OfficialRolesSource rebuilds the matching bound list with a
 * placeholder first and reselects the earlier pick by id, and every change of either selection
 * calls OfficialChanged so the owner can react.
 */
using System;
using System.Linq;
using ObriNo.Core.UI.Infrastructure;
using ObriNoService.Contracts.Dto;
using Caliburn.Micro;

namespace ObriNo.UI.Modules.Events
{
    public class EventOfficialViewModel : NotifyObject
    {
        private OfficialInfo _selectedOfficial;
        private OfficialRoleInfo _selectedOfficialRole;
        private OfficialInfo[] _officialsSource;
        private OfficialRoleInfo[] _officialRolesSource;

        public EventOfficialViewModel()
        {
            Officials = new BindableCollection<OfficialInfo>();
            OfficialRoles = new BindableCollection<OfficialRoleInfo>();
        }

        public int EventOfficialId { get; set; }
        public IObservableCollection<OfficialInfo> Officials { get; private set; }
        public IObservableCollection<OfficialRoleInfo> OfficialRoles { get; private set; }

        public OfficialInfo[] OfficialsSource
        {
            get { return _officialsSource; }
            set
            {
                // Captured before Clear because the rebuilt list holds new entries, so the earlier
                // pick is found again by OffialId. If no entry matches, or nothing was selected,
                // SelectedOfficial becomes null rather than the placeholder.
                var selected = SelectedOfficial;

                Officials.Clear();
                Officials.Add(new OfficialInfo {Name = "<Select official>"});    
                if(value != null)
                    Officials.AddRange(value.Where(x => x.OffialId > 0));

                _officialsSource = value;
                SelectedOfficial = Officials.FirstOrDefault(x => selected != null && x.OffialId == selected.OffialId);
            }
        }

        public OfficialRoleInfo[] OfficialRolesSource
        {
            get { return _officialRolesSource; }
            set
            {
                var selected = SelectedOfficialRole;

                OfficialRoles.Clear();
                OfficialRoles.Add(new OfficialRoleInfo {Name = "<Select role>"});
                if (value != null)
                    OfficialRoles.AddRange(value.Where(x => x.RoleId > 0));

                _officialRolesSource = value;
                // Same rule as for officials: the role is matched by RoleId, or the selection
                // becomes null when there is no match.
                SelectedOfficialRole = OfficialRoles.FirstOrDefault(x => selected != null && x.RoleId == selected.RoleId);
            }
        }

        public OfficialInfo SelectedOfficial
        {
            get { return _selectedOfficial; }
            set
            {
                // OfficialChanged is invoked after Set on every assignment, including the
                // reselection done when a source list is replaced.
                Set(ref _selectedOfficial, value);

                if (OfficialChanged != null)
                    OfficialChanged();
            }
        }

        public OfficialRoleInfo SelectedOfficialRole
        {
            get { return _selectedOfficialRole; }
            set
            {
                Set(ref _selectedOfficialRole, value);

                if (OfficialChanged != null)
                    OfficialChanged();
            }
        }

        public Action OfficialChanged { get; set; }
    }
}
