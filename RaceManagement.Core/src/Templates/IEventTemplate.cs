using NHibernate;
using RaceManagement.Core.Builders;
using RaceManagement.Core.BookingIntegration;
using RaceManagement.Core.Model;
using System.Windows;

namespace RaceManagement.Core.Templates
{
    public interface IEventTemplate
    {
        string Name { get; }

        string Code { get; }

        /// <summary>
        /// A template combines one competitor-settings and one session-settings object.
        /// </summary>
        ICompetitorSettings CompetitorSettings { get; }

        ISessionSettings SessionSettings { get; }

        /// <summary>
        /// Same signature as ICompetitorSettings.UpdateEvent.
        /// </summary>
        void UpdateEvent(EventBuilder builder, ISession nhSession);

        void ApplyDefaults(ImportDefaults defaults);
    }
}
