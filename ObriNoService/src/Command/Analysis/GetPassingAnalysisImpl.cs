/*
 * Reads decoder passings inside a time window and returns them bucketed per loop for analysis. One
 * NHibernate QueryOver call left-joins each passing to its loop, race competitor and event
 * competitor, projects ten columns including a transponder-id subquery, and turns the rows into
 * typed values in memory. The rows are grouped on loop id. Signal and noise go through FromDbm,
 * which converts values only for a fixed set of sources. The injected read-only session is held
 * for the command's lifetime and disposed with it.
 */
using ObriNoService.Contracts.Command.Analysis;
using ObriNoService.Contracts.Dto.Analysis;
using NHibernate;
using NHibernate.Transform;
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNoService.Contracts;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Core.Data.NHibernate;
using ObriNo.Core.Enums;

namespace ObriNoService.Command.Analysis
{
    /// <summary>
    /// Reads passings whose time falls inside an inclusive window and returns them grouped by loop,
    /// ordered by loop id.
    /// </summary>
    public class GetPassingAnalysisImpl : CommandImplBase<GetPassingAnalysisArgs, GetPassingAnalysisArgs.Response>
    {
        /// <summary>
        /// Used by Execute and disposed in Dispose, so the command must not run after it has been
        /// disposed.
        /// </summary>
        private readonly IReadOnlySession _nhSession;

        public GetPassingAnalysisImpl(IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override GetPassingAnalysisArgs.Response Execute(GetPassingAnalysisArgs args)
        {
            PassingAnalysisLoop[] loops = new PassingAnalysisLoop[0];

            // These aliases stay null. QueryOver only reads them as expression aliases for the
            // joins and projections and never dereferences them.
            Passing pas = null;
            Loop l = null;
            RaceCompetitor rc = null;
            EventCompetitor ec = null;

            // Copying the window bounds into locals lets the Where lambda capture plain DateTime
            // values, which become query parameters. Both bounds are inclusive.
            DateTime from = args.From;
            DateTime to = args.To;

            
            // Loop, race competitor and event competitor are left joins, so passings without a
            // race competitor's event competitor are kept with a null event competitor id.
            loops = _nhSession.QueryOver(() => pas)
                                .JoinAlias(() => pas.Loop, () => l, NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                                .JoinAlias(() => pas.RaceCompetitor, () => rc, NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                                .JoinAlias(() => rc.EventCompetitor, () => ec, NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                                .Where(() => pas.Time >= from && pas.Time <= to)
                                .SelectList(list => list.Select(() => l.Id)
                                                        .Select(() => l.Name)
                                                        .Select(() => pas.Source)
                                                        .Select(() => pas.Time)
                                                        .Select(() => pas.Noise)
                                                        .Select(() => pas.Hits)
                                                        .Select(() => pas.Signal)
                                                        .Select(() => pas.Transponder)
                                                        .Select(() => ec.Id)
                                                        .SelectSubQuery<Transponder>(NHibernate.Criterion.QueryOver.Of<Transponder>()
                                                                                                            .Where(t => t.LongNumber == pas.Transponder)
                                                                                                            .Select(t => t.Id)
                                                                                                            .Take(1))
                                )
                                .List<object[]>()
                                .Select(x =>
                                {
                                    // Column order here must match the SelectList order above;
                                    // indexes 0 to 9 follow it exactly.
                                    int id = Convert.ToInt32(x[0]);
                                    // A null loop name from the left join stays null.
                                    string name = x[1]?.ToString();
                                    // The integer is cast to the enum without a range check. An
                                    // unknown value passes through, and FromDbm then truncates its
                                    // readings instead of converting them.
                                    PassingSource source = (PassingSource)Convert.ToInt32(x[2]);
                                    // The Where clause compares Time with both bounds, and a SQL
                                    // NULL fails that comparison. The rows kept therefore have a
                                    // time, which the later Time.Value relies on.
                                    DateTime? time = x[3] != null ? Convert.ToDateTime(x[3]) : (DateTime?)null;
                                    // A missing noise value becomes 0, which then skips dBm
                                    // conversion because only negative noise is converted.
                                    double noise = x[4] == null ? 0d : Convert.ToDouble(x[4]);
                                    // Convert returns 0 for a null object. Missing hits, signal or
                                    // transponder values read as 0, and a passing with no loop
                                    // gets loop id 0 at x[0]. All such passings share the group
                                    // with key 0.
                                    short hits = Convert.ToInt16(x[5]);
                                    double signal = Convert.ToDouble(x[6]);
                                    int transponder = Convert.ToInt32(x[7]);
                                    // Stays null when the passing has no race competitor or that
                                    // competitor has no event competitor.
                                    int? eventCompetitorId = x[8] != null ? Convert.ToInt32(x[8]) : (int?)null;
                                    // Falls back to the raw transponder value when no Transponder
                                    // row matches the subquery.
                                    int transponderNumber = x[9] != null ? Convert.ToInt32(x[9]) : Convert.ToInt32(x[7]);
                                    // An anonymous type holds the row's values until they are
                                    // grouped. Each group's LoopName comes from its first row.
                                    return new { LoopId = id, LoopName = name, Source = source, Time = time, Noise = noise, Hits = hits, Signal = signal, Transponder = transponder, EventCompetitorId = eventCompetitorId, TransponderNumber = transponderNumber };
                                })
                                .ToLookup(x => x.LoopId)
                                .Select(x => new PassingAnalysisLoop()
                                {
                                    LoopId = x.Key,
                                    LoopName = x.First().LoopName,
                                    Passings = x.Select(p => new PassingAnalysisPassing()
                                    {
                                        TransponderId = p.Transponder,
                                        Hits = p.Hits,
                                        Signal = FromDbm(p.Signal, p.Source),
                                        Noise = (int)(p.Noise < 0 ? FromDbm(p.Noise, p.Source) : p.Noise),
                                        Time = p.Time.Value,
                                        Source = p.Source,
                                        TransponderNumber = p.TransponderNumber,
                                        EventCompetitorId = p.EventCompetitorId
                                    }).ToArray()
                                })
                                .OrderBy(x => x.LoopId)
                                .ToArray()
                                ;

            

            // When the window matches no rows, Loops is an empty array rather than null.
            return Success(new GetPassingAnalysisArgs.Response() { Loops = loops });
        }

        /// <summary>
        /// This command owns the session and disposes it with itself.
        /// </summary>
        public override void Dispose()
        {
            // The session is disposed before the base class's own cleanup runs.
            _nhSession.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Returns 0 for null. Only the listed TTS decoder sources report dBm and are converted;
        /// every other source is truncated to an int as is.
        /// </summary>
        private int FromDbm(double? val, PassingSource source)
        {
            // The projection always passes a non-null double, so this branch serves only direct
            // nullable callers.
            if (val == null)
                return 0;

            // Ten sources are converted. Signal always comes through here, but noise only does
            // when it is negative. For example, noise -85 from EidsNxt is converted, while noise
            // 12 from any source stays 12.
            if(   source == PassingSource.MyLapsGeneric
               || source == PassingSource.MyLapsHafniumB
               || source == PassingSource.MyLapsBeta
               || source == PassingSource.EidsStandard
               || source == PassingSource.EidsNxt
               || source == PassingSource.EidsNxtA
               || source == PassingSource.EidsNxtB
               || source == PassingSource.EidsNxtC
               || source == PassingSource.EidsLatest
               || source == PassingSource.EidsGeneric)
                return ((double) val).FromDbm();

            // The cast truncates toward zero, so -72.6 becomes -72 and 15.9 becomes 15.
            return (int)val;
        }
    }
}
