/*
 * Applies GuidType to every automapped property whose type matches what GuidType returns.
 */
using FluentNHibernate.Conventions;
using RaceManagement.Core.NHibernateTypes;

namespace RaceManagement.Core.Data.NHibernate.Conventions {
    public class GuidUserTypeConvention : UserTypeConvention<GuidType> { }
}
