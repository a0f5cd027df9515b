using System;
using FluentNHibernate.Conventions;
using FluentNHibernate.Conventions.AcceptanceCriteria;
using FluentNHibernate.Conventions.Inspections;
using FluentNHibernate.Conventions.Instances;

namespace RaceManagement.Core.Data.NHibernate.Conventions {
    /// <summary>
    /// Convention that stores every enum property (nullable ones too) as its number, as the
    /// code's own SQL compares and reads them (Passing status = 2, a service item's
    /// ServiceIntervalType, a loop's LoopType flags), rather than as its name.
    /// </summary>
    public class EnumAsNumberConvention : IUserTypeConvention {
        public void Accept(IAcceptanceCriteria<IPropertyInspector> criteria) {
            criteria.Expect(x => EnumType(x.Property.PropertyType) != null);
        }

        public void Apply(IPropertyInstance instance) {
            instance.CustomType(EnumType(instance.Property.PropertyType));
        }

        private static Type EnumType(Type propertyType) {
            var type = Nullable.GetUnderlyingType(propertyType) ?? propertyType;
            return type.IsEnum ? type : null;
        }
    }
}
