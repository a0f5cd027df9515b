using System;
using System.Collections;
using System.Collections.Generic;
using NHibernate.Transform;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using RaceManagement.Core.Model;

namespace RaceManagement.Core.Data.NHibernate.Transformers
{
    /// <summary>
    /// Makes an AuxInput of the given session from each row of an AuxInput query, paired with the
    /// id of the passing it belongs to (0 for none). Loops are looked up by id.
    /// </summary>
    public class AuxInputResultTransformer : IResultTransformer
    {
        private readonly Session _session;
        private readonly IDictionary<int, Loop> _loops;

        public AuxInputResultTransformer(Session session, IDictionary<int, Loop> loops)
        {
            _session = session;
            _loops = loops;
        }

        public object TransformTuple(object[] tuple, string[] aliases)
        {
            var row = new ColumnValues(tuple, aliases);
            var auxInput = new AuxInput
            {
                Id = row.Long("Id"),
                PassingNumber = row.Int("PassingNumber"),
                Channel = row.Enum<AuxInputType>("Channel"),
                RawTimestamp = new RawTimeStamp(row.Long("Timestamp")),
                Time = row.DateTime("Time") ?? DateTime.MinValue,
                StatusFlags = row.Int("StatusFlags"),
                Loop = _loops.TryGetValue(row.Int("LoopId"), out var loop) ? loop : null,
                Session = _session,
                Flags = row.Enum<AuxInputFlag>("Flags"),
                Discarded = row.Bool("Discarded")
            };

            return Tuple.Create(auxInput, row.Long("PassingId"));
        }

        public IList TransformList(IList collection)
        {
            return collection;
        }
    }
}
