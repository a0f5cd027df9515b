/*
 * Stores AuxInput's raw timestamp in a Timestamp column, indexes its passing reference, and keeps
 * five properties out of the table.
 */
using FluentNHibernate.Automapping;
using FluentNHibernate.Automapping.Alterations;
using RaceManagement.Core.Model;
using System;

namespace RaceManagement.Core.Data.NHibernate.MappingOverrides
{
    public class AuxInputOverrides : IAutoMappingOverride<AuxInput>
    {
        public void Override(AutoMapping<AuxInput> mapping)
        {
            mapping.Map(x => x.RawTimestamp).Column("Timestamp");

            mapping.References( x => x.Passing).Index("ix_auxinput_passing");

            // Left mapped, Timestamp would also default to a Timestamp column and clash with
            // RawTimestamp.
            mapping.IgnoreProperty(x => x.Timestamp);
            mapping.IgnoreProperty(x => x.IsResend);
            mapping.IgnoreProperty(x => x.Utc);
            mapping.IgnoreProperty(x => x.TimeSync);
            mapping.IgnoreProperty(x => x.IsYellowFlag);
        }
    }
}
