/*
 * Turns each row of a native Passing query into a Passing bound to one session, acting as an
 * NHibernate result transformer. The constructor takes the loops and race competitors already
 * loaded, keyed by id, and groups the aux inputs by the passing id paired with each.
 * TransformTuple reads the row by column alias through ColumnValues, resolves the loop and the
 * competitor from those maps, and attaches the matching aux inputs. A column missing from the row
 * reads as zero or null instead of failing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using NHibernate.Transform;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using RaceManagement.Core.Model;

namespace RaceManagement.Core.Data.NHibernate.Transformers
{
    /// <summary>
    /// Makes a Passing of the given session from each row of a Passing query. Loops and race
    /// competitors are looked up by id, and the aux inputs whose passing id matches are attached.
    /// </summary>
    public class PassingsResultTransformer : IResultTransformer
    {
        private readonly Session _session;
        private readonly IDictionary<int, Loop> _loops;
        private readonly IDictionary<int, RaceCompetitor> _raceCompetitors;
        private readonly ILookup<long, AuxInput> _auxInputsByPassing;

        public PassingsResultTransformer(Session session, IDictionary<int, Loop> loops, IDictionary<int, RaceCompetitor> raceCompetitors,
            IEnumerable<Tuple<AuxInput, long>> auxInputs)
        {
            _session = session;
            _loops = loops;
            _raceCompetitors = raceCompetitors;
            // A null aux input sequence counts as empty. Pairs whose passing id is zero or
            // negative are dropped, so they never attach to a passing.
            _auxInputsByPassing = (auxInputs ?? Enumerable.Empty<Tuple<AuxInput, long>>())
                .Where(x => x.Item2 > 0)
                .ToLookup(x => x.Item2, x => x.Item1);
        }

        public object TransformTuple(object[] tuple, string[] aliases)
        {
            var row = new ColumnValues(tuple, aliases);
            // A null competitor id, or an id absent from the map, leaves the passing without a
            // race competitor instead of throwing.
            var raceCompetitorId = row.NullableInt("RaceCompetitorId");
            RaceCompetitor raceCompetitor = null;
            if (raceCompetitorId.HasValue)
            {
                _raceCompetitors.TryGetValue(raceCompetitorId.Value, out raceCompetitor);
            }

            // A loop id not in the map gives the passing a null loop.
            var passing = new Passing(
                _loops.TryGetValue(row.Int("LoopId"), out var loop) ? loop : null,
                row.Int("PassingNumber"),
                row.Int("Transponder"),
                new RawTimeStamp(row.Long("Timestamp")),
                row.DateTime("Time"),
                (short)row.Long("Hits"),
                row.Double("Signal"),
                _session,
                raceCompetitor,
                lapNumber: row.NullableShort("LapNumber"),
                status: row.Enum<PassingStatus>("Status"),
                source: row.Enum<PassingSource>("Source"),
                displayTransponder: row.Int("DisplayTransponder"))
            {
                // Id is set in the initializer, which runs before the aux input loop below, and
                // that lookup is keyed by this Id.
                Id = row.Long("Id"),
                Noise = row.NullableDouble("Noise"),
                Driver = row.String("Driver"),
                StatusFlags = row.Int("StatusFlags"),
                TyreType = row.Enum<TyreType>("TyreType")
            };

            // A lookup returns an empty sequence for a key it lacks, so passings without aux
            // inputs need no check.
            foreach (var auxInput in _auxInputsByPassing[passing.Id])
            {
                passing.AddAuxInput(auxInput);
            }

            return passing;
        }

        /// <summary>
        /// Rows are already fully built Passings, so the list is returned unchanged.
        /// </summary>
        public IList TransformList(IList collection)
        {
            return collection;
        }
    }
}
