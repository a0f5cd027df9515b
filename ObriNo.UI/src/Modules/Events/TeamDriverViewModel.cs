/*
 * Holds a name and passes the old and new values of each assignment to an optional callback.
 */
using System;
using ObriNo.Core.UI.Infrastructure;
using Caliburn.Micro;

namespace ObriNo.UI.Modules.Events
{
    public class TeamDriverViewModel : NotifyObject
    {
        private string _name;
        public string Name
        {
            get => _name;
            set
            {
                // Read before Set overwrites the field, so the callback gets the prior name; it
                // fires on every assignment, even an unchanged one.
                var old = _name;
                Set(ref _name, value);
                NameChanged?.Invoke(old, value);
            }
        }

        public Action<string, string> NameChanged { get; set; }
    }
}
