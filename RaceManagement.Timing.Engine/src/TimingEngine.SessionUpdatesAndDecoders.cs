/*
 * Persists incoming session changes, tells subscribers when the current session changes, starts or
 * stops the timing devices, and builds the transponder-to-competitor lookup. UpdateSession copies
 * status, session type, start time and green-flag time onto the stored session inside a
 * transaction that it either joins or opens. When the promoter allows it or the event is a testing
 * event, it also confirms results, then publishes the new status through _sessionStatusChanged.
 * OnCurrentSessionChanged notifies subscribers, refreshes results and then switches the decoders
 * on or off. LoadEntrantTransponderMap rebuilds _competitorTransponderMap from scratch, and
 * AddCompetitorMapping finds or creates the race competitor before calling its RaceCompetitor
 * overload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Model;
using NHibernate;
using RaceManagement.Core;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Infrastructure;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Maintenance;
using RaceManagement.Core.Model.SessionTypes;
using RaceManagement.Timing.Engine.Interface;

namespace RaceManagement.Timing.Engine;

public partial class TimingEngine : ITimingEngine, IDisposable
{
    private void UpdateSession(Session session, bool statusChanged = false)
    {
        using (_instrumentation.Instrument("UpdateSession"))
        {
            // An already active transaction is joined rather than nested, and isActive records
            // whether this method owns the transaction, so it commits and disposes only one it
            // opened itself.
            var txn = MainSession.Transaction;
            bool isActive = txn != null && txn.IsActive;
            try
            {
                if (!isActive)
                {
                    txn = MainSession.BeginTransactionEx("UpdateSession");
                }

                // Reloads the entity by id so that the edits land on the instance tracked by
                // MainSession and not on the caller's copy.
                var sess = MainSession.Get<Session>(session.Id);
                _logger.InfoFormat("Setting Session {0} to non-readonly", sess.Id);

                // A read-only entity would not have its changes flushed, so it is made writable
                // before any field is edited.
                MainSession.SetReadOnly(sess, false);

                // A session whose results are already confirmed is frozen, and the incoming data
                // is ignored apart from the log line.
                if (sess.Status != RaceStatus.ResultConfirmed)
                {
                    // The incoming status is applied before the confirmation check below, so an
                    // update that arrives as Finished is confirmed within this same call.
                    sess.ChangeStatus(session.Status);

                    if (sess.SessionType.Id != session.SessionType.Id)
                    {
                        // The type is loaded through MainSession instead of assigning the caller's
                        // instance to the tracked entity.
                        sess.SessionType = MainSession.Get<SessionTypeBase>(session.SessionType.Id);
                    }

                    // A null incoming timestamp or time is treated as TimeStamp.Zero and
                    // DateTime.MinValue, so clearing the start time still resets the stored
                    // values.
                    if (sess.RaceStartTimestamp != session.RaceStartTimestamp)
                    {
                        _logger.Warn(
                            () =>
                                $"TimingEngine.UpdateSession: Resetting session {sess.Id}, RaceStartTimestamp={session.RaceStartTimestamp?? TimeStamp.Zero}, RaceStartTime={session.RaceStartTime??DateTime.MinValue}");
                        var raceStartTimestamp = session.RaceStartTimestamp ?? TimeStamp.Zero;
                        sess.SetRaceStartTime(raceStartTimestamp, session.RaceStartTime ?? DateTime.MinValue, raceStartTimestamp);
                        _logger.InfoFormat("Updating session start time to {0} {1}", session.RaceStartTime ?? DateTime.MinValue,
                            raceStartTimestamp);
                    }

                    // Only GreenFlagTime is compared here, so a change to GreenFlagTimestamp alone
                    // does not reach the stored session.
                    if (sess.GreenFlagTime != session.GreenFlagTime)
                    {
                        sess.SetGreenFlagTime(session.GreenFlagTimestamp ?? TimeStamp.Zero, session.GreenFlagTime ?? DateTime.MinValue);
                        _logger.InfoFormat("Updating session green flag time {0} {1}", session.GreenFlagTimestamp ?? TimeStamp.Zero,
                            session.GreenFlagTime ?? DateTime.MinValue);
                    }

                    var sendConfirmedResult = false;
                    // Results are confirmed automatically when the promoter allows it, or always
                    // for testing events, but only once the session has reached Finished
                    // or later.
                    if (sess.Event.Promoter.AutoConfirmResults || sess.Event.EventType == EventType.Testing)
                    {
                        //Session is not completed so nothing write to confirmed result.
                        if (sess.Status == RaceStatus.Finished ||
                            sess.Status == RaceStatus.ResultConfirmed)
                        {
                            _logger.InfoFormat("Setting ConfirmedResults for Session {0} to non-readonly", sess.Id);
                            // The confirmed result rows must be writable before RecalculateResult
                            // changes them.
                            foreach (var confirmedResult in
                                     sess.ConfirmedResults.Where(cr =>
                                         cr != null))
                            {
                                MainSession.SetReadOnly(confirmedResult, false);
                            }

                            var confirmedResults = sess.ConfirmedResults.ToList();

                            sess.RecalculateResult(true);

                            // Both copies are marked confirmed so that the caller's Session object
                            // matches the stored state.
                            sess.ChangeStatus(RaceStatus.ResultConfirmed);
                            session.ChangeStatus(RaceStatus.ResultConfirmed);

                            // Saving after the recalculation also covers rows that the
                            // recalculation added, not only the ones unlocked above.
                            foreach (var confirmedResult in
                                     sess.ConfirmedResults.Where(x =>
                                         x != null))
                            {
                                MainSession.SaveOrUpdate(confirmedResult);
                            }

                            sendConfirmedResult = true;
                        }
                    }

                    // When the transaction belongs to an outer caller, committing is left to that
                    // caller.
                    MainSession.Update(sess);
                    if (!isActive)
                    {
                        txn.Commit();
                    }

                    _logger.InfoFormat("Session {0} Updated [RaceStartTime: {1}, RaceStartTimestamp: {2}]", sess.Id,
                        sess.RaceStartTime, sess.RaceStartTimestamp);
                    var champRound = session.ChampRound > 0;
                    // Published only after a successful commit. The ids and RaceStartTime come
                    // from the incoming session, while the status and state come from the stored
                    // entity.
                    _sessionStatusChanged.OnNext(Tuple.Create(session.Id, session.Event.Id, session.Event.Date,
                        sess.Status, sess.GetState(), champRound, session.RaceStartTime));
                    if (sendConfirmedResult)
                    {
                        // Sent only when results were confirmed in this call, so a normal status
                        // update raises no result message.
                        _messenger.Send(new SessionResultSavedMessage
                        {
                            Source = "TimingEngine",
                            EventId = sess.Event.Id,
                            SessionId = sess.Id,
                            IsChampRound = session.ChampRound > 0,
                            Provisional = false
                        });
                    }
                }
                else
                {
                    _logger.InfoFormat("Skipping processing, status already ResultConfirmed", session.Id,
                        session.Status);
                }

                if (statusChanged)
                {
                    _logger.InfoFormat("Session {0} state changed to {1}", session.Id, session.Status);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, so the caller gets no signal. Because the
                // publish step sits after the commit inside the try, a failed update publishes
                // nothing.
                _logger.Error(string.Format("Unable to save session update [SessionId: {0}].", session.Id), ex);
            }
            finally
            {
                // Only a transaction opened here is disposed; a joined one stays open for its
                // owner.
                if (!isActive && txn != null)
                {
                    txn.TryDispose(_logger);
                }
            }
        }
    }

    /// <summary>
    /// Subscribers and result views are updated before the devices are switched. A null session
    /// means no current session, so the decoders are stopped.
    /// </summary>
    protected void OnCurrentSessionChanged(int oldSessionId, Session session)
    {
        using (_instrumentation.Instrument("OnCurrentSessionChanged"))
        {
            LogSessionChanged(session);

            NotifySessionChanged(oldSessionId, session);
            OnResultsChanged();

            if (session == null)
            {
                StopDecoders();
            }
            else
            {
                StartDecoders();
            }
        }
    }

    private void NotifySessionChanged(int oldSessionId, Session session)
    {
#pragma warning disable IDE0039 // Use local function
        List<int> classes;
        var hasPitStops = false;

        // The kart classes and the pit-stop flag are read inside a short-lived resolution context
        // and transaction, separate from MainSession.
        using (var spanProvider = _serviceLocator.CreateResolutionContext())
        using (var repo = spanProvider.Resolve<IStatelessSession>())
        using (var txn = repo.BeginTransactionEx("NotifySessionChanged"))
        {
            classes = _nhSession.GetKartClasses();
            if (session != null)
            {
                // hasPitStops stays false when there is no new session.
                hasPitStops = _nhSession.HasPitStops(session.Id);
            }
            txn.Commit();
        }
#pragma warning restore IDE0039 // Use local function
        _sessionChanged.OnNext(Tuple.Create(oldSessionId, session, classes, hasPitStops));
    }

    public void StartDecoders()
    {
        _timingDevices.StartDevices();
    }

    private void StopDecoders()
    {
        _timingDevices.StopDevices();
    }

    /// <summary>
    /// Rebuilds the map from scratch. Any number claimed by two competitors who are both not kart
    /// competitors ends up unmapped for everyone.
    /// </summary>
    private void LoadEntrantTransponderMap(IEnumerable<RaceCompetitor> competitors, bool useTxMap)
    {
        using (_instrumentation.Instrument("LoadEntrantTransponderMap"))
        {
            _competitorTransponderMap.Clear();
            var dupes = new List<int>();
            // Keeps only competitors that have at least one possible transponder source. A kart
            // number counts only when useTxMap is set.
            var comps = competitors.Where(c => c.TempTransponder.HasValue
                                               || c.TransponderNumber > 0
                                               || c.KartUnassigned
                                               || (c.Karts != null && c.Karts.Any())
                                               || (!string.IsNullOrWhiteSpace(c.KartNumber) && useTxMap)
                                               || (c.EventCompetitor?.AdditionalTransponders?.Count ?? 0) > 0
            );
            
            foreach (var competitor in comps)
            {
                var txs = new HashSet<int>();
                // Sources are tried in priority order: assigned karts for competitors who are not
                // owner-drivers, then the transponder map by kart number, otherwise the
                // competitor's own numbers.
                if (!competitor.IsOwnerDriver && competitor.Karts != null && competitor.Karts.Any())
                {
                    txs.AddRange(competitor.Karts.Where(k => k.TransponderNumber > 0).Select(k => k.TransponderNumber));
                }
                else if (useTxMap && !string.IsNullOrWhiteSpace(competitor.KartNumber))
                {
                    txs.Add(GetTransponderFromTxMap(competitor.KartNumber));
                }
                else
                {
                    // A positive TempTransponder replaces TransponderNumber, and additional
                    // transponders are appended. For example, no temp transponder,
                    // TransponderNumber 1234 and additional [0, 5678] give {1234, 5678}. The zero
                    // filter applies only to the additional list.
                    txs.AddRange(new[]
                    {
                        competitor.TempTransponder > 0 ? (int)competitor.TempTransponder : competitor.TransponderNumber
                    }
                    .Concat((competitor.EventCompetitor?.AdditionalTransponders?
                        .Select(t => t.Transponder) ?? Enumerable.Empty<int>())
                        .Where(t => t > 0)));
                }

                foreach (var tx in txs)
                {
                    // A long number is translated to its transponder Id unless tx already equals
                    // some transponder's Id. If key 900123 maps to a transponder with Id 17 and no
                    // transponder has Id 900123, the map key becomes 17.
                    var longNum = !_transpondersByLongNumber.Any(x=>x.Value.Id == tx) 
                                  && _transpondersByLongNumber.TryGetValue(tx, out var t)
                        ? t.Id : tx;

                    // Two competitors who are both not kart competitors on one number are a
                    // conflict. The number is queued, and the first holder stays mapped until the
                    // removal pass.
                    if (_competitorTransponderMap.TryGetValue(longNum, out var dupeTransponder)
                        && !competitor.IsKartCompetitor 
                        && !dupeTransponder.IsKartCompetitor)
                    {
                        dupes.Add(longNum);
                    }
                    else if (!_competitorTransponderMap.TryGetValue(longNum, out dupeTransponder) 
                             || !competitor.IsKartCompetitor)
                    {
                        _competitorTransponderMap[longNum] = competitor;
                    }
                } 
            }

            // Removal runs after every competitor is processed, so a third claimant on a
            // duplicated number cannot slip back into the map.
            foreach (var num in dupes)
            {
                _competitorTransponderMap.Remove(num);
            }
        }
    }

    private RaceCompetitor AddCompetitorMapping(int eventCompetitorId, int transponderId, bool useForRestOfevent,
        Kart kart = null, int? bookedSessionId = null)
    {
        _logger.Info($"Updating mapping for event competitor {eventCompetitorId} to tx {transponderId}");

        var competitor =
            MainSession.Get<EventCompetitor>(eventCompetitorId);

        // The event competitor is flagged as racing before the race competitor lookup.
        competitor.IsRacing = true;

        // The in-memory active competitors are searched first, which avoids a database round trip.
        var eventCompetitor = Race.ActiveRaceCompetitors.FirstOrDefault(x => x.EventCompetitorId == competitor.Id);

        // When the competitor's group is not in the race, the race is reloaded with a read lock
        // and all of its competitors are searched, not just the active ones.
        if (eventCompetitor == null && !Race.Groups.Contains(competitor.Group))
        {
            MainSession.Refresh(Race, LockMode.Read);
            eventCompetitor = Race.RaceCompetitors.FirstOrDefault(x => x.EventCompetitorId == eventCompetitorId);
        }
        else if (eventCompetitor == null)
        {
            // When the group is in the race but the competitor is not active, the stored
            // RaceCompetitor for this session is fetched and attached to the race.
            eventCompetitor = MainSession.QueryOver<RaceCompetitor>()
                .Where(x => x.EventCompetitor.Id == eventCompetitorId && x.Session.Id == Race.Id).List().FirstOrDefault();

            if (eventCompetitor != null)
            {
                var kartClass = eventCompetitor.Karts.LastOrDefault();
                
                Race.AddCompetitor(eventCompetitor);
            }
        }

        if (eventCompetitor == null)
        {
            // If there is still no match, a new race competitor is created with the current active
            // count as its order and empty names.
            eventCompetitor = Race.AddCompetitor(competitor, (short)Race.ActiveRaceCompetitors.Count, string.Empty,
                Enumerable.Empty<string>(), Enumerable.Empty<string>());
        }

        return AddCompetitorMapping(eventCompetitor, transponderId, useForRestOfevent, kart,
            bookedSessionId);
    }
}
