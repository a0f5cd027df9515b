/*
 * Keeps championship tables current as results are saved or confirmed. The constructor subscribes
 * to three message streams: confirmed result changes and timing-engine session saves recalculate
 * from a session, and merge saves recalculate from a merge. Each recalculation runs on a
 * background task after a delay and holds a shared lock while it works. It opens its own
 * NHibernate session and transaction and collects the championship ids of the competitors
 * involved. For each championship it rebuilds the table from the event's championship-round
 * sessions and merges, saves it, and may start an upload to the results site. Dispose ends the
 * subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ObriNo.Core;
using ObriNo.Core.Data;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.Infrastructure.Logging;
using ObriNoService.Contracts;
using ObriNoService.Contracts.Notification;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json;
using NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Championships;
using RaceManagement.Exports;
using RaceManagement.Exports.Excel.ChampTable;
using RaceManagement.Timing.Engine;
using ISession = NHibernate.ISession;

namespace ObriNoService
{
    public class ChampTableProcessor : IChampTableProcessor, IDisposable
    {
        private readonly IMessenger _messenger;
        private readonly IServiceLocator _serviceLocator;
        private readonly IResultApiClient _resultApiClient;
        private readonly ILogger _logger;
        /// <summary>
        /// Holds the three message subscriptions created in the constructor, so that Dispose can
        /// release them.
        /// </summary>
        private readonly List<IDisposable> _disposables;
        /// <summary>
        /// Shared by the session and merge paths, so only one recalculation uses the database at a
        /// time, whatever message started it.
        /// </summary>
        private readonly object _lock = new object();

        public ChampTableProcessor(
            IMessenger messenger,
            IServiceLocator serviceLocator,
            IResultApiClient resultApiClient,
            ILogger logger)
        {
            _messenger = messenger;
            _serviceLocator = serviceLocator;
            _resultApiClient = resultApiClient;
            _logger = logger;

            // Session saves count only when their Source is "TimingEngine"; saves from any other
            // source are filtered out.
            _disposables = new List<IDisposable>
            {
                _messenger.Register<ConfirmedResultChanged>().Subscribe(m => 
                { 
                    RecalculateChampTableForSession(m.EventId, m.SessionId, m.IsChampRound); 
                }),
                
                _messenger.Register<SessionResultSavedMessage>().Where(m => m.Source == "TimingEngine").Subscribe(m =>
                {
                    RecalculateChampTableForSession(m.EventId, m.SessionId, m.IsChampRound);
                }),
                
                _messenger.Register<MergeResultSavedMessage>().Subscribe(m =>
                {
                    RecalculateChampTableForMerge(m.EventId, m.MergeId, m.IsChampRound);
                })
            };
        }
        
        private void RecalculateChampTableForSession(int eventId, int sessionId, bool isChampRound)
        {
            // Messages for rounds outside a championship return at once and start no task.
            if (!isChampRound)
                return;

            // The task is not awaited, so the message handler returns immediately. Its exceptions
            // are caught and logged inside the loop.
            var task = Task.Run(async () =>
            {
                var attempt = 1;
                // Only a TimeoutException leads to another try, for at most five attempts. Each
                // attempt, including the first, waits 5 seconds beforehand, so after four timeouts
                // the fifth try starts about 25 seconds after the message.
                while (attempt <= 5)
                {
                    await Task.Delay(5000);
                    // The delay runs outside the lock, so waiting tasks don't hold up each other.
                    // The lock then covers the whole load, update and commit.
                    lock (_lock)
                    {
                        try
                        {
                            using (var context = _serviceLocator.CreateResolutionContext())
                            {
                                using (var nhSession = context.Resolve<ISession>())
                                using (var trans = nhSession.BeginTransactionEx())
                                {
                                    var session = nhSession.Get<Session>(sessionId);

                                    // Competitors without an EventCompetitor are skipped. Grouping
                                    // by championship id yields each championship once: for
                                    // example, five competitors from two championships give two
                                    // ids.
                                    var distinctChamps = session.ActiveRaceCompetitors.Where(c => c.EventCompetitor != null)
                                        .GroupBy(c => c.EventCompetitor.Competitor.Championship.Id)
                                        .Select(x => x.Key)
                                        .ToList();

                                    UpdateChampTable(eventId, distinctChamps, nhSession);

                                    trans.Commit();
                                }

                                // Setting 6 and then the increment below gives 7, which ends the
                                // loop after a successful commit.
                                attempt = 6;
                            }
                        }
                        catch (System.TimeoutException)
                        {
                            _logger.ErrorFormat("Timeout updating champ table for event {0} (attempt {1})", eventId, attempt);
                        }
                        catch (System.Exception e)
                        {
                            _logger.ErrorFormat(e, "Error updating champ table for event {0}", eventId);
                            // Any error other than a timeout is logged once and stops retrying.
                            attempt = 6;
                        }

                        attempt++;
                    }
                }
            });
        }
        
        private void RecalculateChampTableForMerge(int eventId, int mergeId, bool isChampRound)
        {
            if (!isChampRound)
                return;

            var task = Task.Run(async () =>
            {
                // The merge path waits 5 seconds only once, before the loop, so retries follow
                // each other without a delay.
                await Task.Delay(5000);
                var attempt = 1;
                // Attempts start at 1 and the loop runs while the value is below 3, so there are
                // at most two tries. Setting 4 on success or on a non-timeout error ends the loop.
                while (attempt < 3)
                {
                    lock (_lock)
                    {
                        try
                        {
                            using (var context = _serviceLocator.CreateResolutionContext())
                            {
                                using (var nhSession = context.Resolve<ISession>())
                                using (var trans = nhSession.BeginTransactionEx())
                                {
                                    var merge = nhSession.Get<Merge>(mergeId);

                                    // Null merge results are skipped along with those that have no
                                    // EventCompetitor.
                                    var distinctChamps = merge.Results.Where(r => r != null && r.EventCompetitor != null)
                                        .GroupBy(c => c.EventCompetitor.Competitor.Championship.Id)
                                        .Select(x => x.Key)
                                        .ToList();

                                    UpdateChampTable(eventId, distinctChamps, nhSession);

                                    trans.Commit();
                                }
                                attempt = 4;
                            }
                        }
                        catch (System.TimeoutException)
                        {
                            _logger.ErrorFormat("Timeout updating champ table for event {0} (attempt {1})", eventId, attempt);
                        }
                        catch (System.Exception e)
                        {
                            _logger.ErrorFormat(e, "Error updating champ table for event {0}", eventId);
                            attempt = 4;
                        }

                        attempt++;
                    }
                }
            });
        }
        
        private void UploadTable(Promoter promoter, ChampionshipTable table, bool recalcRequired)
        {
            // Nothing is uploaded when the promoter has no results site id or the championship has
            // AutoUpload turned off.
            if (promoter.ResultsSiteId == null || !table.Championship.AutoUpload)
                return;

            // Maps the id of each event that appears in the table's scores to its results event
            // code, for use by the JSON builder.
            var events = table.Scores
                .SelectMany(x => x.Scores)
                .Where(x => x.Event != null)
                .Select(x => x.Event)
                .Distinct()
                .ToDictionary(e => e.Id, e => e.ResultsEventCode);

            var jsonBuilder = new ChampTableJsonBuilder(promoter.ResultsSiteId, new []{ table }, events);
            var model = jsonBuilder.CreateJson(recalcRequired);  
                     
            // The upload runs on its own task, so the database transaction of the caller does not
            // wait for it. A failed result is logged with its error message, and thrown exceptions
            // are logged with the championship name.
            Task.Run(() =>
            {
                try
                {
                    var uploadTask = _resultApiClient.UploadChampTable(promoter, model);
                    uploadTask.Wait(TimeSpan.FromMinutes(2));
                    var result = uploadTask.Result;
                    if (!result.Success)
                    {
                        _logger.ErrorFormat("Error uploading table " + table.Championship.Name + " - " + result.ErrorMessage);
                    }
                }
                catch(System.Exception e)
                {
                    _logger.ErrorFormat(e, "Error uploading table " + table.Championship.Name);
                }
            });
        }
        
        private void UpdateChampTable(int eventId, List<int> champIds, ISession nhSession)
        {
            foreach (var champId in champIds)
            {
                // A championship with no stored table gets a new one bound to that championship.
                var table = LoadChampTable(champId, nhSession);
                if (table == null)
                {
                    table = new ChampionshipTable();
                    table.Championship = nhSession.Get<Championship>(champId);
                }

                var @event = nhSession.Get<Event>(eventId);

                // The database query narrows to this event's sessions with ChampRound above zero.
                // In memory, the list is cut to sessions that have championship points and a
                // confirmed result from this championship. Sessions are then grouped by round: two
                // sessions with ChampRound 3 become one entry, 3 → [s1, s2].
                var scores = nhSession.QueryOver<Session>()
                    .Where(s => s.Event.Id == eventId)
                    .And(s => s.ChampRound > 0)
                    .Fetch(s => s.GridType)
                    .Eager
                    .Fetch(s => s.SessionType)
                    .Eager
                    .List()
                    .Where(s => s.ChampRound > 0 && s.ChampPoints.Any() && s.ConfirmedResults.Any(r => r?.RaceCompetitor?.EventCompetitor != null && r.RaceCompetitor.EventCompetitor.Competitor.Championship.Id == champId))
                    .GroupBy(s => s.ChampRound.Value)
                    .Select(g => new {Round = g.Key, Sessions = g.ToList()});

                Event mergeEvent = null;

                // Merges are reached through their Events collection, so a merge that spans
                // several events is found from any of them. The filter and grouping by round
                // mirror those for sessions.
                var merges = nhSession.QueryOver<Merge>()
                    .JoinAlias(x => x.Events, () => mergeEvent)
                    .Where(() => mergeEvent.Id == eventId)
                    .And(m => m.ChampRound > 0)
                    .List()
                    .Where(m => m.ChampRound > 0 && m.ChampPoints.Any() && m.Results.Any(r => r != null && r.EventCompetitor != null && r.EventCompetitor.Competitor.Championship.Id == champId))
                    .GroupBy(s => s.ChampRound.Value)
                    .Select(g => new {Round = g.Key, Merges = g.ToList()});

                // Both per-round maps go to the table together with the event, which may
                // contribute rounds from sessions, from merges, or from both.
                table.AddEventScores(@event, scores.ToDictionary(x => x.Round, x => x.Sessions), merges.ToDictionary(x => x.Round, x => x.Merges));

                nhSession.SaveOrUpdate(table);

                // Each championship's table is uploaded right after it is saved, with
                // recalcRequired set to false.
                UploadTable(@event.Promoter, table, false);
            }
        }

        private ChampionshipTable LoadChampTable(int championshipId, ISession nhSession)
        {
            // Builds a query for the competitor score records of this championship, with their
            // Scores fetched eagerly.
            var competitorScoreQuery = nhSession
                .QueryOver<CompetitorChampScores>()
                .Fetch(x => x.Scores)
                .Eager
                .JoinQueryOver(x => x.Competitor)
                .JoinQueryOver(co => co.Championship)
                .Where(ch => ch.Id == championshipId);

            // Future queues this query to be sent in the same batch as the table query. Its result
            // is not kept, so its only effect is to load those score records into the session.
            competitorScoreQuery.Future();

            var tableQuery = nhSession
                .QueryOver<ChampionshipTable>()
                .JoinQueryOver(x => x.Championship)
                .Where(ch => ch.Id == championshipId);

            // Running the table future sends both queued queries. FirstOrDefault returns null when
            // the championship has no table yet.
            return tableQuery.Future().FirstOrDefault();
        }

        public void Dispose()
        {
            // Clearing the list after disposal makes a second call to Dispose do nothing.
            _disposables.ForEach(d => d.SafeDispose());
            _disposables.Clear();
        }

    }
}
