using FluentNHibernate.Conventions;
using RaceManagement.Core.NHibernateTypes;

namespace RaceManagement.Core.Data.NHibernate.Conventions {
    /// <summary>
    /// Convention that maps every TimeStamp property through TimeStampType.
    /// </summary>
    public class TimeStampUserTypeConvention : UserTypeConvention<TimeStampType> { }
}
