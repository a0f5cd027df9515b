/*
 * Extension methods on NHibernate sessions that load race-management entities with their related
 * data already fetched, so callers can use it after the query without further lazy loads. Most
 * loaders queue several NHibernate future queries for the same session id, and all of them run as
 * one batch when the last future is first enumerated. Because every query in the batch runs in the
 * same session, each fetched collection ends up on the single Session instance that is returned.
 * Passings and aux inputs are read with raw SQL and result transformers that attach rows to an
 * already loaded session. Transactions are started through a wrapper that records where they were
 * begun.
 */
#nullable enable
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ObriNo.Core.Data;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure.Logging;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Dialect;
using NHibernate.Linq;
using NHibernate.Transform;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Data.NHibernate.Transformers;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Maintenance;
using RaceManagement.Core.Model.SessionTypes;

namespace RaceManagement.Core.Extensions;

public static class NHibernateExtensions
{
    /// <summary>
    /// Any exception thrown while disposing is logged and swallowed, so a caller's cleanup path
    /// carries on past a failed dispose.
    /// </summary>
    public static void TryDispose(this ITransaction tx, ILogger logger)
    {
        try
        {
            tx.SafeDispose();
        }
        catch (Exception ex)
        {
            logger.Error("Error disposing transaction", ex);
        }
    }

    public static RaceCompetitor GetRaceCompetitor( this ISession nhSession, int raceCompetitorId )
    {
        // Get returns null when no row has this id, and the method then returns null without
        // touching any related data.
        var rc = nhSession.Get<RaceCompetitor>( raceCompetitorId );
        if ( rc == null )
            return null;

        if ( rc.Karts.Any() )
        {
            // NOR - No operation required, this is just used to make the query fetch the kart list so it's cached on the RaceCompetitor
        }
        if ( rc.EventCompetitor.Karts.Any() )
        {
            // NOR - No operation required, this is just used to make the query fetch the kart list so it's cached on the RaceCompetitor
        }

        // The results are discarded; the calls run here, while the session is still open, before
        // the competitor is handed back.
        rc.GetNumberPlateColour();
        rc.GetNumberPlateTextColour();

        return rc;
    }

    /// <summary>
    /// The session of the event with its competitors and their event competitors loaded; null
    /// when the event has no session with that id.
    /// </summary>
    public static Session? GetSessionWithCompetitors( this ISession nhSession, int sessionId, int eventId )
    {
        // The join on RaceCompetitors repeats the session row once per competitor, so the rows are
        // listed first and FirstOrDefault is taken in memory. No row limit is applied to the
        // joined SQL, which could otherwise cut the fetched collection short.
        return nhSession.Query<Session>()
                        .Where( s => s.Id == sessionId && s.Event.Id == eventId )
                        .FetchMany( s => s.RaceCompetitors )
                        .ThenFetch( rc => rc.EventCompetitor )
                        .ThenFetch( ec => ec.Competitor )
                        .ToList()
                        .FirstOrDefault();
    }

    public static Promoter? GetPromoter( this ISession nhSession, int promoterId )
    {
        // The classification option is joined into the same query, so the promoter comes back with
        // it loaded; no match gives null.
        var promoter =
            nhSession.QueryOver<Promoter>()
                .Fetch( p => p.ClassificationOption ).Eager
                .Where( p => p.Id == promoterId )
                .SingleOrDefault();

        return promoter;
    }

    /// <summary>
    /// Same query as the ISession overload, for a read-only session.
    /// </summary>
    public static Promoter? GetPromoter( this IReadOnlySession nhSession, int promoterId )
    {
        var promoter =
            nhSession.QueryOver<Promoter>()
                     .Fetch( p => p.ClassificationOption ).Eager
                     .Where( p => p.Id == promoterId )
                     .SingleOrDefault();

        return promoter;
    }

    public static ITransaction BeginTransactionEx( this ISession nhSession, [CallerMemberName] string? callerMethod = null, [CallerFilePath] string? callerPath = null, [CallerLineNumber] int lineNumber = 0, string[]? additionalInfo = null )
    {
        // On SQLite the wrapper is given a write lock type, and on any other dialect no lock. The
        // caller's method, file and line are filled in at the call site unless passed explicitly.
        var tx = new TransactionWrapper( nhSession.BeginTransaction,
                                         callerMethod,
                                         callerPath,
                                         lineNumber,
                                         nhSession.GetSessionImplementation().Factory.Dialect is SQLiteDialect ? DbLockType.Write : DbLockType.None,
                                         additionalInfo );

        // The transaction is begun before it is returned, so callers get one that is already open.
        tx.Begin();

        return tx;
    }

    public static ITransaction BeginTransactionEx( this IStatelessSession nhSession, [CallerMemberName] string? callerMethod = null, [CallerFilePath] string? callerPath = null, [CallerLineNumber] int lineNumber = 0, string[]? additionalInfo = null )
    {
        // Same as the ISession overload, for a stateless session.
        var tx = new TransactionWrapper( nhSession.BeginTransaction,
                                         callerMethod,
                                         callerPath,
                                         lineNumber,
                                         nhSession.GetSessionImplementation().Factory.Dialect is SQLiteDialect ? DbLockType.Write : DbLockType.None,
                                         additionalInfo );

        tx.Begin();

        return tx;
    }

    public static Session? LoadSession( this INhSession nhSession, int sessionId )
    {
        // Queue the.ToFuture operation and get the result the zero-indexed item as this load will return the session.

        return SetupLoadSessionQueries( nhSession, sessionId ).FirstOrDefault();
    }

    /// <summary>
    /// Three futures are queued for penalties, point schemes and track records with their classes.
    /// The fourth is returned without being enumerated, so nothing runs until the caller enumerates
    /// it, and then all four run in one round trip.
    /// </summary>
    private static IEnumerable<Session> SetupLoadSessionQueries( INhSession nhSession, int sessionId )
    {
        nhSession.Query<Session>()
                 .Fetch( s => s.Penalties )
                 .Where( x => x.Id == sessionId )
                 .ToFuture();

        nhSession.Query<Session>()
                 .Fetch( s => s.PointSchemes )
                 .Where( x => x.Id == sessionId )
                 .ToFuture();

        nhSession.Query<Session>()
                 .Fetch( s => s.Track )
                 .ThenFetchMany( t => t.TrackRecords )
                 .ThenFetch( r => r.Class )
                 .Where( s => s.Id == sessionId )
                 .ToFuture();

        return nhSession.Query<Session>()
                        .Fetch( s => s.ConfirmedResults )
                        .Fetch( s => s.Event )
                        .ThenFetch( e => e.Promoter )
                        .Fetch( s => s.Track )
                        .Where( x => x.Id == sessionId )
                        .ToFuture();
    }

    public static Session? LoadSession( this IReadOnlySession nhSession, int sessionId )
    {
        // The read-only overload queues more futures than the INhSession one: groups, grid type,
        // session type and race competitors with their karts, event competitors and classes. Their
        // results fill the same Session entity and are not returned directly.
        nhSession.Query<Session>()
                 .Fetch( s => s.Penalties )
                 .Where( x => x.Id == sessionId )
                 .ToFuture();

        nhSession.Query<Session>()
                 .Fetch( s => s.PointSchemes )
                 .Where( x => x.Id == sessionId )
                 .ToFuture();

        nhSession.Query<Session>()
                 .Fetch( s => s.Groups )
                 .Where( x => x.Id == sessionId )
                 .ToFuture();

        // Projecting GridType (and SessionType below) loads that single related entity into the
        // session without loading the collections again.
        nhSession.Query<Session>()
                 .Fetch( s => s.GridType )
                 .Where( x => x.Id == sessionId )
                 .Select( x => x.GridType )
                 .ToFuture();

        nhSession.Query<Session>()
                 .Fetch( s => s.SessionType )
                 .Where( x => x.Id == sessionId )
                 .Select( x => x.SessionType )
                 .ToFuture();

        nhSession.Query<Session>()
                 .FetchMany( s => s.RaceCompetitors )
                 .ThenFetch( rc => rc.Karts )
                 .FetchMany( s => s.RaceCompetitors )
                 .ThenFetch( rc => rc.EventCompetitor )
                 .ThenFetch( ec => ec.Karts )
                 .FetchMany( s => s.RaceCompetitors )
                 .ThenFetch( rc => rc.EventCompetitor )
                 .ThenFetch( ec => ec.Competitor )
                 .ThenFetch( c => c.RaceClass )
                 .Where( s => s.Id == sessionId )
                 .ToFuture();

        nhSession.Query<Session>()
                 .Fetch( s => s.Track )
                 .ThenFetchMany( t => t.TrackRecords )
                 .ThenFetch( r => r.Class )
                 .Where( s => s.Id == sessionId )
                 .ToFuture();

        // FirstOrDefault on this last future runs the whole batch; null means no session has this
        // id.
        return nhSession.Query<Session>()
                        .Fetch( s => s.Event )
                        .ThenFetch( e => e.Promoter )
                        .Fetch( s => s.Track )
                        .Where( x => x.Id == sessionId )
                        .ToFuture()
                        .FirstOrDefault();
    }

    public static Session LoadSessionWithResult( this INhSession nhSession, int sessionId )
    {
        // A missing session returns null before any result query is sent.
        var session = LoadSession( nhSession, sessionId );
        if ( session == null )
            return null;

        // The confirmed results are read by a separate query and replace whatever collection the
        // session already held.
        session.ConfirmedResults = nhSession.Query<ConfirmedResult>()
                                            .Where( cr => cr.Session.Id == sessionId )
                                            .ToList();

        return session;
    }

    public static Session LoadSessionWithPassings( this INhSession nhSession, int sessionId )
    {
        var session = nhSession.LoadSession( sessionId );
        if ( session == null )
            return null;

        // The session's race competitors must already be loaded, because the passings are matched
        // to them by id.
        nhSession.LoadSessionPassings( sessionId, session );

        return session;
    }

    /// <summary>
    /// <para>Will load passings and aux inputs into the provided session, with optimised SQL queries</para>
    /// </summary>
    public static void LoadSessionPassings( this INhSession nhSession, int sessionId, Session ses )
    {
        // ToDictionary throws if two race competitors share an id. Both lookups let the
        // transformers link rows to loaded objects without a query per row.
        var raceCompetitors = ses.RaceCompetitors.ToDictionary( x => x.Id, x => x );
        // Every loop is loaded, not only the loops used in this session.
        var loops = nhSession.Query<Loop>().ToDictionary( l => l.Id, l => l );
        // Aux inputs are read first because their tuples, each an AuxInput with a long, are handed
        // to the passings transformer below.
        var auxInputResults = nhSession.CreateSQLQuery(
                                                       @"SELECT Id, PassingNumber, Channel, Timestamp, Time, StatusFlags, LoopId, SessionId, PassingId, Flags, Discarded FROM AuxInput WHERE SessionId = :sessionId" )
                                       .SetParameter( "sessionId", sessionId )
                                       .SetResultTransformer( new AuxInputResultTransformer( ses, loops ) )
                                       .List<System.Tuple<AuxInput, long>>();

        // DisplayTransponder is the Id of a Transponder row whose LongNumber matches the passing's
        // transponder, or the raw transponder when none matches. The join only applies to positive
        // numbers, so a passing with transponder 0 always shows 0.
        var passings = nhSession.CreateSQLQuery(
                                                @"SELECT p.Id, p.PassingNumber, p.Transponder, p.Timestamp, p.Time, p.Hits, p.Signal, p.Noise, p.LapNumber, p.Status, p.Source, p.Driver, p.StatusFlags, p.TyreType, p.LoopId, p.SessionId, p.RaceCompetitorId, COALESCE(txp.Id, p.Transponder) as DisplayTransponder FROM Passing p LEFT OUTER JOIN Transponder txp on txp.LongNumber = p.Transponder and p.Transponder > 0 WHERE p.SessionId = :sessionId" )
                                .SetParameter( "sessionId", sessionId )
                                .SetResultTransformer( new PassingsResultTransformer( ses, loops, raceCompetitors, auxInputResults ) )
                                .List<Passing>();

        ses.PassingCollection.Passings = passings.ToList();
        // This is a deferred projection over the listed tuples, re-run on each enumeration, not a
        // copied list.
        ses.AuxInputs = auxInputResults.Select( ai => ai.Item1 );
    }

    public static ICollection<Session> LoadSessionsWithResults( this IReadOnlySession nhReadonlySession, int[] sessionIds )
    {
        // NOTE: First call to.ToFuture used to append a Penalties query needed to calculate race results whilst the latter call to.ToFuture used to append a PointSchemes query needed to calculate race results.

        nhReadonlySession.Query<Session>()
                         .Fetch( s => s.Penalties )
                         .Where( s => sessionIds.Contains( s.Id ) )
                         .ToFuture();

        nhReadonlySession.Query<Session>()
                         .Fetch( s => s.PointSchemes )
                         .Where( s => sessionIds.Contains( s.Id ) )
                         .ToFuture();

        // Track records with their classes are queued as a third future for the same ids.
        nhReadonlySession.Query<Session>()
                         .Fetch( s => s.Track )
                         .ThenFetchMany( tr => tr.TrackRecords )
                         .ThenFetch( r => r.Class )
                         .Where( s => sessionIds.Contains( s.Id ) )
                         .ToFuture();

        // Session type is fetched here as well as results, event, promoter and track.
        var sessionsWithResults =
            nhReadonlySession.Query<Session>()
                             .Fetch( s => s.ConfirmedResults )
                             .Fetch( s => s.Event )
                             .ThenFetch( e => e.Promoter )
                             .Fetch( s => s.Track )
                             .Fetch( s => s.SessionType )
                             .Where( s => sessionIds.Contains( s.Id ) )
                             .ToFuture();

        // Deliberately fetch the collection of officials into a list so that when they're mapped to the session, they map into an ICollection rather than an IEnumerable.

        nhReadonlySession.Query<Session>()
                         .Fetch( s => s.Event )
                         .ThenFetch( e => e.Officials )
                         .Where( s => sessionIds.Contains( s.Id ) )
                         .ToFuture();

        // Enumerating this future runs all five queued queries together, including the officials
        // query queued after it.
        var sessions = sessionsWithResults.ToList();

        // Passings are loaded one session at a time, which costs two SQL queries per session.
        foreach ( var session in sessions )
            nhReadonlySession.LoadSessionPassings( session.Id, session );

        return sessions;
    }

    public static NumberDisplayMode GetNumberDisplayModeForEventCompetitor( this INhSession nhSession, int eventCompetitorId )
    {
        // Two round trips are needed: raw SQL finds the event id, then the event's display mode is
        // projected. If no event has that id, FirstOrDefault gives the enum's default value.
        var eventId = nhSession.CreateSQLQuery( "Select EventId from EventCompetitor where Id=:eventCompetitorId" )
                               .SetInt32( "eventCompetitorId", eventCompetitorId )
                               .UniqueResult<int>();

        return nhSession.Query<Event>()
                        .Where( e => e.Id == eventId )
                        .Select( e => e.NumberDisplayMode )
                        .FirstOrDefault();
    }

    public static bool IsKartClass( this INhSession nhSession, int classId )
    {
        // Archived karts count too, so a class used only by archived karts still returns true.
        return nhSession.Query<Kart>().Where( k => k.Class.Id == classId )
                        .Any();
    }

    public static List<int> GetKartClasses( this ISession nhSession )
    {
        // The ISession is wrapped so that the INhSession overload does the work.
        return new NhSessionWrapper( nhSession ).GetKartClasses();
    }

    public static List<int> GetKartClasses( this INhSession nhSession )
    {
        // Archived karts and karts with no class are left out; grouping by class id gives each
        // class id once.
        return nhSession.Query<Kart>()
                        .Where( k => !k.Archived && k.Class != null )
                        .GroupBy( k => k.Class.Id )
                        .Select( g => g.Key )
                        .ToList();
    }

    public static bool HasPitStops( this ISession nhSession, int sessionId )
    {
        // The ISession is wrapped so that the INhSession overload does the work.
        return new NhSessionWrapper( nhSession ).HasPitStops( sessionId );
    }

    public static bool HasPitStops( this INhSession nhSession, int sessionId )
    {
        // The loop type is a bit mask, so any valid passing on a loop with the PitLoop bit set
        // counts, even when other bits are set as well.
        return nhSession.Query<Passing>()
                 .Any( p => p.Session.Id == sessionId
                            && p.Status == PassingStatus.Valid
                            && ( p.Loop.LoopType & LoopType.PitLoop ) > 0 );
    }

    public static HashSet<int> GetSessionsWithStops( this INhSession nhSession, IEnumerable<int> sessionIds )
    {
        // An empty id list returns an empty set without going to the database.
        if ( !sessionIds.Any() )
            return new HashSet<int>();

        // The passing check is a correlated subquery inside one SQL statement, so only session ids
        // with at least one valid pit-loop passing are returned.
        return new HashSet<int>( nhSession.Query<Session>()
                                          .Where( s => sessionIds.Contains( s.Id ) &&
                                                       nhSession.Query<Passing>()
                                                                .Any( p => p.Session.Id == s.Id
                                                                           && p.Status == PassingStatus.Valid
                                                                           && ( p.Loop.LoopType & LoopType.PitLoop ) > 0 ) )
                                 .Select( s => s.Id )
                                 .ToList() );
    }
}
