/*
 * Holds the current mechanic as an observable value, which any part of the UI can switch and
 * watch.
 */
using System;
using System.Reactive.Subjects;

namespace ObriNo.UI.Infrastructure
{
    public class MaintenanceUser : IMaintenanceUser
    {
        /// <summary>
        /// Starts with id 0 and an empty name, so a new subscriber receives a value at once and
        /// then every later switch.
        /// </summary>
        private readonly BehaviorSubject<Mechanic> _currentUser = new BehaviorSubject<Mechanic>(new Mechanic(0, ""));

        public IObservable<Mechanic> CurrentMechanic => _currentUser;

        public void SwitchUser(Mechanic mechanic)
        {
            _currentUser.OnNext(mechanic);
        }
    }

    public struct Mechanic
    {
        public Mechanic(int id, string name)
        {
            Id = id;
            Name = name;
        }

        public int Id { get;}
        public string Name { get;}
    }
}
