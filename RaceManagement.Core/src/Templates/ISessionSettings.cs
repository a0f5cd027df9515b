/*
 * Session settings are filled from an import document with an NHibernate session, checked with
 * Validate, and applied to an event, looking competitors up by integer key.
 */
using NHibernate;
using RaceManagement.Core.Builders;
using RaceManagement.Core.BookingIntegration;
using RaceManagement.Core.ViewModels;
using System.Collections.Generic;

namespace RaceManagement.Core.Templates
{
    public interface ISessionSettings
    {
        void UpdateEvent(Model.Event evt, ISession nhSession,
            Dictionary<int, Model.Competitor> competitorMap);

        bool Validate();

        void Initialize(ISession nhSession, ImportDocument importDocument);
    }
}
