/*
 * Competitor settings are filled from an import document, checked with Validate, and applied to an
 * event builder within an NHibernate session.
 */
using NHibernate;
using RaceManagement.Core.Builders;
using RaceManagement.Core.BookingIntegration;

namespace RaceManagement.Core.Templates
{
    public interface ICompetitorSettings
    {
        void UpdateEvent(EventBuilder builder, ISession nhSession);

        bool Validate();

        void Initialize(ImportDocument importDocument);
    }
}
