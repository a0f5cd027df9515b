/*
 * Mirrors externally supplied role and official collections into owned bindable lists that start
 * with a placeholder entry and leave out items whose id is not positive. Assigning Roles or
 * Officials detaches the handler from the previous source, rebuilds the mirror and subscribes to
 * the new source's CollectionChanged, so any later edit to the source rebuilds the mirror again.
 * Each rebuild tries to keep the current selection by id and otherwise selects the first entry,
 * which is the placeholder.
 */
using Caliburn.Micro;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using ObriNo.Core.UI.Infrastructure;

namespace ObriNo.UI.Modules.Settings.Promoters
{
    public class DefaultOfficialViewModel : NotifyObject
    {
        private OfficialViewModel _selectedOfficial;
        private OfficialRoleViewModel _selectedRole;
        /// <summary>
        /// The Roles getter always returns this one instance, so bindings to it stay valid across
        /// reassignments; the supplied source is kept in _originalRoles only to detach its handler
        /// later.
        /// </summary>
        private readonly IObservableCollection<OfficialRoleViewModel> _roles;
        private IObservableCollection<OfficialViewModel> _officials;
        private IObservableCollection<OfficialRoleViewModel> _originalRoles;
        private IObservableCollection<OfficialViewModel> _originalOfficials;

        public DefaultOfficialViewModel()
        {
            _roles = new BindableCollection<OfficialRoleViewModel>();
            _officials = new BindableCollection<OfficialViewModel>();
        }

        public int Id { get; set; }

        public IObservableCollection<OfficialRoleViewModel> Roles
        {
            get { return _roles; }
            set
            {
                if (_originalRoles != null)
                {
                    _originalRoles.CollectionChanged -= OnRolesChanged;
                }
                // With a null value the mirror stays empty, with no placeholder, and SelectedRole
                // keeps whatever it held before.
                _roles.Clear();
                if (value != null)
                {
                    UpdateRoles(value);
                    value.CollectionChanged += OnRolesChanged;
                }
                _originalRoles = value;
            }
        }

        private void OnRolesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // If sender is not an enumerable of roles, the cast yields null and the rebuild leaves
            // only the placeholder.
            UpdateRoles(sender as IEnumerable<OfficialRoleViewModel>);
        }

        private void UpdateRoles(IEnumerable<OfficialRoleViewModel> roles)
        {
            // The selection is captured before clearing so it can be matched by RoleId against the
            // rebuilt list.
            OfficialRoleViewModel selection = SelectedRole;
            _roles.Clear();
            _roles.Add(new OfficialRoleViewModel
            {
                RoleName = "<select role>"
            });
            if (roles != null)
            {
                _roles.AddRange(roles.Where(x => x.RoleId > 0));
            }
            // Example: with role 3 selected, if the source still contains RoleId 3 that new item
            // is selected; if not, the placeholder is selected. A selected placeholder has RoleId
            // 0 and matches the new placeholder.
            SelectedRole = Roles.FirstOrDefault(x => selection != null && x.RoleId == selection.RoleId) ??
                           Roles.FirstOrDefault();
        }

        public IObservableCollection<OfficialViewModel> Officials
        {
            get { return _officials; }
            set
            {
                if (_originalOfficials != null)
                {
                    _originalOfficials.CollectionChanged -= OnOfficialsChanged;
                }
                _officials.Clear();
                if (value != null)
                {
                    UpdateOfficials(value);
                    value.CollectionChanged += OnOfficialsChanged;
                }
                _originalOfficials = value;
            }
        }

        private void OnOfficialsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateOfficials(sender as IEnumerable<OfficialViewModel>);
        }

        private void UpdateOfficials(IEnumerable<OfficialViewModel> officials)
        {
            OfficialViewModel selection = SelectedOfficial;
            _officials.Clear();
            _officials.Add(new OfficialViewModel
            {
                OfficialName = "<select role>"
            });
            if (officials != null)
            {
                // Same rule as for roles: only officials with a positive Id are copied after the
                // placeholder.
                _officials.AddRange(officials.Where(x => x.Id > 0));
            }
            SelectedOfficial = Officials.FirstOrDefault(x => selection != null && x.Id == selection.Id) ??
                               Officials.FirstOrDefault();
        }

        public OfficialRoleViewModel SelectedRole
        {
            get { return _selectedRole; }
            set { Set(ref _selectedRole, value); }
        }

        public OfficialViewModel SelectedOfficial
        {
            get { return _selectedOfficial; }
            set { Set(ref _selectedOfficial, value); }
        }
    }

    public class OfficialRoleViewModel : NotifyObject
    {
        private string _roleName;

        public int RoleId { get; set; }
        public string RoleName
        {
            get { return _roleName; }
            set
            {
                Set(ref _roleName, value);
                // The callback runs on every assignment, even when the name is unchanged, because
                // the result of Set is not checked.
                if (NameChanged != null)
                {
                    NameChanged(RoleName);
                }
            }
        }

        public Action<string> NameChanged { get; set; }
    }
}
