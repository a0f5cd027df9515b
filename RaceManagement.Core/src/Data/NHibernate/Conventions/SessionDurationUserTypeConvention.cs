using FluentNHibernate.Conventions;
using RaceManagement.Core.NHibernateTypes;

namespace RaceManagement.Core.Data.NHibernate.Conventions {
    /// <summary>
    /// Convention that maps every SessionDuration property through SessionDurationType.
    /// </summary>
    public class SessionDurationUserTypeConvention : UserTypeConvention<SessionDurationType> { }
}
