/*
 * Exposes the current Mechanic as an observable and accepts a Mechanic through SwitchUser.
 */
using System;

namespace ObriNo.UI.Infrastructure
{
    public interface IMaintenanceUser
    {
        IObservable<Mechanic> CurrentMechanic { get; }

        void SwitchUser(Mechanic mechanic);
    }
}
