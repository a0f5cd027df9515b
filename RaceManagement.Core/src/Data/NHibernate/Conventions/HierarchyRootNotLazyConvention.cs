using FluentNHibernate.Conventions;
using FluentNHibernate.Conventions.AcceptanceCriteria;
using FluentNHibernate.Conventions.Inspections;
using FluentNHibernate.Conventions.Instances;

namespace RaceManagement.Core.Data.NHibernate.Conventions {
    /// <summary>
    /// Convention that loads the roots of the class hierarchies (the abstract entity classes:
    /// grid types, session types, tiebreaks, penalties and the like) without proxies, so a
    /// reference to one is the subclass it holds and the code's type tests on it (for example
    /// GridType is MergeResultGridType) hold.
    /// </summary>
    public class HierarchyRootNotLazyConvention : IClassConvention, IClassConventionAcceptance {
        public void Accept(IAcceptanceCriteria<IClassInspector> criteria) {
            criteria.Expect(x => x.EntityType.IsAbstract);
        }

        public void Apply(IClassInstance instance) {
            instance.Not.LazyLoad();
        }
    }
}
