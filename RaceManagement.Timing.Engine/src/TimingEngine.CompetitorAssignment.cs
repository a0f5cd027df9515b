/*
 * Reassigns race competitors, maps karts and transponders to them, attaches or discards photocell
 * passings, and keeps team driver names and competitor statuses. Most public methods take _lock,
 * change the in-memory Race, and persist the result either through MainSession or through a
 * stateless session opened for that call. They then publish changes through the engine's subjects
 * and NotifyLapsChanged. Several of them call OnResultsChanged after the lock is released, while
 * DiscardPhotocellPassing and the AddCompetitorMapping overload never call it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.Infrastructure.Logging;
using NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Maintenance;

namespace RaceManagement.Timing.Engine;

public partial class TimingEngine : ITimingEngine, IDisposable
{
    /// <summary>
    /// Moves the race data of one race competitor to the event competitor with the given id. The
    /// target is looked up in three steps: the race's active competitors, then a RaceCompetitor row
    /// for this session, then the EventCompetitor row itself. If the source or the target is not
    /// found, the method returns early, the transaction is disposed without a commit, and
    /// OnResultsChanged is not raised.
    /// </summary>
    public void SwitchCompetitor(int raceCompetitorIdToUnassign, int eventCompetitorIdToAssignTo)
    {
        // The instrumentation scope ends when the method returns, so it also covers the
        // OnResultsChanged call made after the lock is released.
        using var _ = _instrumentation.Instrument();

        lock (_lock)
        {
            // These are declared outside the transaction block because the notifications after the
            // commit still read them.
            RaceCompetitor raceCompetitorToUnassign;
            EventCompetitor eventCompetitor;
            RaceCompetitor raceCompetitor;
            IReadOnlyCollection<Passing> passings;
            IReadOnlyCollection<Lap> laps;

            using (var transaction = MainSession.BeginTransactionEx())
            {
                // Only Race.ActiveRaceCompetitors is searched, so an id that is not in that list
                // makes the whole call do nothing.
                raceCompetitorToUnassign = Race.ActiveRaceCompetitors.FirstOrDefault(rc => rc.Id == raceCompetitorIdToUnassign);

                if (raceCompetitorToUnassign == null)
                    return;

                // If the target event competitor already has a race competitor in this race, its
                // EventCompetitor is used directly.
                eventCompetitor = Race.ActiveRaceCompetitors
                    .Where(rc => rc.EventCompetitorId == eventCompetitorIdToAssignTo)
                    .Select(rc => rc.EventCompetitor)
                    .FirstOrDefault();

                if (eventCompetitor == null)
                {
                    // Fallback to the database. It looks for a RaceCompetitor of this session,
                    // matched through Race.Id, that belongs to the target event competitor but is
                    // not among the active ones.
                    var newRaceCompetitors = MainSession
                        .QueryOver<RaceCompetitor>()
                        .Where(x => x.EventCompetitor.Id == eventCompetitorIdToAssignTo && x.Session.Id == Race.Id)
                        .List();

                    // If several rows match, only the first is used, and it is added to the race
                    // before the switch.
                    var existingRaceCompetitor = newRaceCompetitors.FirstOrDefault();
                    if (existingRaceCompetitor != null)
                    {
                        var kartToAssign = existingRaceCompetitor.Karts.LastOrDefault();
                        Race.AddCompetitor(existingRaceCompetitor);
                        eventCompetitor = existingRaceCompetitor.EventCompetitor;
                    }
                    else
                    {
                        // Last resort is the EventCompetitor row itself. If no row exists either,
                        // the method returns without committing.
                        var newEventCompetitor = MainSession.QueryOver<EventCompetitor>().Where(x => x.Id == eventCompetitorIdToAssignTo).List().FirstOrDefault();
                        if (newEventCompetitor == null)
                            return;

                        eventCompetitor = newEventCompetitor;
                    }
                }

                // SetReadOnly(false) is called only for entities the session already holds, so
                // that NHibernate tracks changes to them before they are saved.
                if (MainSession.Contains(raceCompetitorToUnassign))
                {
                    _logger.InfoFormat("Setting RaceCompetitor {0} to non-readonly", raceCompetitorToUnassign.Id);
                    MainSession.SetReadOnly(raceCompetitorToUnassign, false);
                }

                if (MainSession.Contains(eventCompetitor))
                {
                    _logger.InfoFormat("Setting EventCompetitor {0} to non-readonly", eventCompetitor.Id);
                    MainSession.SetReadOnly(eventCompetitor, false);
                }

                (raceCompetitor, passings, laps) = Race.SwitchCompetitor(raceCompetitorToUnassign, eventCompetitor);

                // Four objects are persisted: the source race competitor and the event competitor
                // it now references, the target event competitor, and the race competitor returned
                // by the switch.
                MainSession.SaveOrUpdate(raceCompetitorToUnassign);
                MainSession.SaveOrUpdate(raceCompetitorToUnassign.EventCompetitor);
                MainSession.SaveOrUpdate(eventCompetitor);
                MainSession.SaveOrUpdate(raceCompetitor);
                transaction.Commit();
            }

            // Passings and notifications are handled after the commit but still under the lock.
            UpdatePassings(passings);
            // Two change events are raised, one for the event competitor referenced by the source
            // race competitor and one for the target, each with the event's number display mode.
            _eventCompetitorChanged.OnNext(Tuple.Create(Race.Event.Id, raceCompetitorToUnassign.EventCompetitor, Race.Event.NumberDisplayMode));
            _eventCompetitorChanged.OnNext(Tuple.Create(Race.Event.Id, eventCompetitor, Race.Event.NumberDisplayMode));

            // The kart-assigned event is raised only when the resulting competitor has a kart. It
            // carries the first kart and the flag false.
            if (raceCompetitor.Karts.Count > 0)
                _kartAssigned.OnNext(Tuple.Create(Race, raceCompetitor, raceCompetitor.Karts.First(), false));

            NotifyLapsChanged(laps);
        }

        OnResultsChanged();
    }

    /// <summary>
    /// Looks up the transponder whose mapped kart number equals kartNumber, then maps the race
    /// competitor to that transponder. Every failure is caught and logged, so callers never see an
    /// exception.
    /// </summary>
    public void AssignKartFromTxMap(int sessionId, int raceCompetitorId, string kartNumber)
    {
        _logger.Info($"Mapping race competitor {raceCompetitorId} for session {sessionId} to tx map {kartNumber}");

        try
        {
            lock (_lock)
            {
                var raceCompetitor = Race.RaceCompetitors.FirstOrDefault(x => x.Id == raceCompetitorId);

                if (raceCompetitor == null)
                    throw new Exception($"RaceCompetitor {raceCompetitorId} not found");

                // When no entry matches, FirstOrDefault yields a default pair with a null Value.
                // For kartNumber "7" that gives null != "7", so the call throws and the error is
                // logged.
                var map = _transponderNumberMap.FirstOrDefault(x => x.Value == kartNumber);
                if (map.Value != kartNumber)
                    throw new Exception("No map found for kart " + kartNumber);

                // Mapping goes ahead when the transponder has no competitor yet or its current one
                // is a kart competitor. Any other existing mapping is left alone with a warning.
                if (!_competitorTransponderMap.TryGetValue(map.Key, out var mappedCompetitor) ||
                    mappedCompetitor.IsKartCompetitor)
                {
                    AddCompetitorMapping(raceCompetitor, map.Key, Event.RetainKartAcrossSessions);
                }
                else
                {
                    _logger.Warn($"Skipping mapping for RaceCompetitor {raceCompetitorId}, Kart {kartNumber} - there is already a mapping for this kart");
                }
            }

            // Results are refreshed even when the mapping was skipped.
            OnResultsChanged();
        }
        catch (Exception ex)
        {
            _logger.Error("Unable to assign TxMap kart", ex);
        }
    }

    /// <summary>
    /// Returns null unless sessionId is the current race. When kartId names a known kart and
    /// transponderId is 0, the kart's transponder is used. For example, kart 5 with
    /// TransponderNumber 1234 and transponderId 0 maps transponder 1234. An unknown kartId leaves
    /// transponderId unchanged and passes a null kart on.
    /// </summary>
    public RaceCompetitor AddCompetitorMapping(int sessionId, int eventCompetitorId, int transponderId, bool useForRestOfevent, int? kartId = null, int? bookedSessionId = null)
    {
        using var _ = _instrumentation.Instrument();

        lock (_lock)
        {
            if (Race == null || Race.Id != sessionId)
                return null;

            Kart transponderKart = null;
            
            if (kartId.HasValue)
                transponderKart = _karts.Values.FirstOrDefault(k => k.Id == kartId);

            if (transponderKart != null && transponderId == 0)
                transponderId = transponderKart.TransponderNumber;

            return AddCompetitorMapping(eventCompetitorId, transponderId, useForRestOfevent, transponderKart, bookedSessionId);
        }
    }

    /// <summary>
    /// Returns false when sessionId is not the current race, and throws when the aux input or the
    /// race competitor is unknown. The race decides the passings and laps using the configured
    /// clock start mode.
    /// </summary>
    public bool AssignPhotocellPassing(int sessionId, long auxInputId, int raceCompetitorId)
    {
        using var _ = _instrumentation.Instrument();

        lock (_lock)
        {
            if (Race == null || Race.Id != sessionId)
                return false;

            var auxInput = Race.AuxInputs.FirstOrDefault(x => x.Id == auxInputId);
            if (auxInput == null)
                throw new Exception($"AuxInput {auxInputId} not found");

            var raceCompetitor = Race.RaceCompetitors.FirstOrDefault(x => x.Id == raceCompetitorId);
            if (raceCompetitor == null)
                throw new Exception($"RaceCompetitors {raceCompetitorId} not found");

            var (passings, _, _, laps) = Race.AssignPhotocellPassing(auxInput, raceCompetitor, _sessionTimingConfiguration.Value.ClockStartMode);

            // The passings are materialized once because they are filtered twice below.
            var newPassings = passings.ToList();

            if (Event != null)
            {
                // Passings with Id > 0 are already stored and those with Id == 0 are new, so they
                // go to UpdatePassings as separate sets. This step and the aux input update run
                // only when Event is set, while lap notification does not depend on it.
                UpdatePassings(newPassings.Where(p => p.Id > 0), newPassings.Where(p => p.Id == 0));
                UpdateAuxInput(auxInput);

                _auxInputModified.OnNext(auxInput);
            }

            if (laps.Any())
                NotifyLapsChanged(laps);
        }

        OnResultsChanged();

        return true;
    }

    /// <summary>
    /// Returns false for another session and throws for an unknown aux input. Unlike assigning,
    /// discarding does not raise OnResultsChanged.
    /// </summary>
    public bool DiscardPhotocellPassing(int sessionId, long auxInputId)
    {
        using var _ = _instrumentation.Instrument();

        lock (_lock)
        {
            if (Race == null || Race.Id != sessionId)
                return false;

            var auxInput = Race.AuxInputs.FirstOrDefault(x => x.Id == auxInputId);
            if (auxInput == null)
                throw new Exception($"AuxInput {auxInputId} not found");

            var (discardedAuxInput, laps) = Race.DiscardPhotocellPassing(auxInput);

            UpdateAuxInput(discardedAuxInput);
            _auxInputModified.OnNext(discardedAuxInput);

            if (laps.Any())
                NotifyLapsChanged(laps);

            return true;
        }
    }

    /// <summary>
    /// A positive transponder is removed from the map even when the race competitor is not found.
    /// In that case the stateless transaction is disposed without a commit.
    /// </summary>
    public void UnassignTransponder(int raceCompetitorId, int transponder)
    {
        _logger.Info($"Unassigning transponder {transponder} for race competitor {raceCompetitorId}");

        using var _ = _instrumentation.Instrument();

        lock (_lock)
        {
            using var context = _serviceLocator.CreateResolutionContext();
            using var session = context.Resolve<IStatelessSession>();
            using var transaction = session.BeginTransactionEx();

            if (transponder > 0)
                _competitorTransponderMap.Remove(transponder);

            var raceCompetitor = Race.ActiveRaceCompetitors.FirstOrDefault(rc => rc.Id == raceCompetitorId);
            if (raceCompetitor != null && Race != null)
            {
                var (passings, laps) = Race.UnassignPassings(raceCompetitor);

                var passingsList = passings.ToList();

                foreach (var passing in passingsList)
                    session.Update(passing);

                // Besides unassigning passings, the competitor's run start time is cleared and
                // saved.
                raceCompetitor.ClearRunStartTime();
                session.Update(raceCompetitor);

                transaction.Commit();

                // The passing and lap notifications are sent only after the commit.
                _passingsModified.OnNext(passingsList);
                NotifyLapsChanged(laps);
            }
        }

        OnResultsChanged();
    }

    /// <summary>
    /// sessionId is used only in log messages, and the current Race is always the one changed. The
    /// transaction is committed even when the competitor is not found.
    /// </summary>
    public void UnassignKart(int sessionId, int raceCompetitorId, bool unassignLaps)
    {
        _logger.Info($"Unassigning kart for race competitor {raceCompetitorId}");

        using var _ = _instrumentation.Instrument();

        lock (_lock)
        {
            var session = MainSession;
            using var transaction = session.BeginTransactionEx();

            IEnumerable<Passing> passings = Enumerable.Empty<Passing>();
            IReadOnlyCollection<Lap> laps = Array.Empty<Lap>();

            var raceCompetitor = Race.RaceCompetitors.FirstOrDefault(rc => rc.Id == raceCompetitorId);
            if (raceCompetitor != null)
            {
                // hasLaps is read before unassigning, because unassigning may remove the
                // competitor's laps.
                var hasLaps = Race.GetLapsForCompetitor(raceCompetitor).Any();

                //There was a kart assigned so we may have some laps recorded for this competitor, these need to be removed.
                if (raceCompetitor.Karts.Any())
                {
                    _logger.Info($"Unassigning kart {string.Join(",", raceCompetitor.Karts.Select(k => k.Number))} for competitor {raceCompetitor.Id} [{raceCompetitor.CompetitorName}], session {sessionId} [{Race.Name}]");

                    (passings, laps) = Race.UnassignKart(raceCompetitor, unassignLaps);

                    // Every transponder mapped to this competitor is removed. The keys are copied
                    // first because a dictionary cannot be changed while it is being enumerated.
                    foreach (var key in _competitorTransponderMap.Where(x => x.Value == raceCompetitor).Select(x => x.Key).ToList())
                        _competitorTransponderMap.Remove(key);

                    session.Update(raceCompetitor);
                }
                else
                {
                    // Without kart entities the competitor only has a transponder-mapped kart
                    // number. Its mappings are dropped and the number is cleared through the race.
                    foreach (var passing in _competitorTransponderMap.Where(x => x.Value == raceCompetitor).ToList())
                        _competitorTransponderMap.Remove(passing.Key);

                    _logger.Info($"Unassigning tx mapped kart {raceCompetitor.KartNumber} for competitor {raceCompetitor.Id} [{raceCompetitor.CompetitorName}], session {sessionId} [{Race.Name}]");

                    (passings, laps) = Race.ClearKartNumber(raceCompetitor, unassignLaps);
                }

                // A competitor that had no laps and is not removed goes back to the unassigned
                // list, which is rebuilt ordered by SortOrder.
                if (!hasLaps && !raceCompetitor.Removed)
                {
                    var orderedCompetitors = _unassignedCompetitors.ToList().Concat(new[] { raceCompetitor }).OrderBy(rc => rc.SortOrder);

                    RebuildUnassignedCompetitors(orderedCompetitors);
                }
            }

            // Passings are saved through MainSession, and lap notification happens only when at
            // least one passing changed.
            if (passings.Any())
            {
                foreach (var passing in passings)
                    session.Update(passing);

                NotifyLapsChanged(laps);
            }

            transaction.Commit();
        }

        OnResultsChanged();
    }

    /// <summary>
    /// No lock is taken. A missing entry returns null through TryGetValue, and string.Empty is
    /// returned only after an exception.
    /// </summary>
    public string GetTeamDriver(int raceCompetitorId)
    {
        using var _ = _instrumentation.Instrument();

        try
        {
            _teamDrivers.TryGetValue(raceCompetitorId, out var driverName);

            return driverName;
        }
        catch (Exception ex)
        {
            _logger.Warn("Unable to get driver name", ex);
        }

        return string.Empty;
    }

    /// <summary>
    /// An existing name is overwritten, and results are refreshed on every call.
    /// </summary>
    public void SetTeamDriver(int raceCompetitorId, string driverName)
    {
        using var _ = _instrumentation.Instrument();

        try
        {
            _teamDrivers[raceCompetitorId] = driverName;
            OnResultsChanged();
        }
        catch (Exception ex)
        {
            _logger.Warn("Unable to set driver name", ex);
        }
    }

    /// <summary>
    /// A status other than None set on an active competitor is returned as is. Otherwise the
    /// competitor is Racing if the latest result marks it Seen, and Allocated in all other cases,
    /// including unknown ids and no race.
    /// </summary>
    public RaceCompetitorStatus GetCompetitorStatus(int raceCompetitorId)
    {
        using var _ = _instrumentation.Instrument();

        lock (_lock)
        {
            var competitor = Race?.ActiveRaceCompetitors.FirstOrDefault(x => x.Id == raceCompetitorId);

            if (competitor != null)
            {
                if (competitor.CompetitorStatus != RaceCompetitorStatus.None)
                    return competitor.CompetitorStatus;
            }

            var competitorInfo = LatestResult.HasValue && competitor != null
                ? LatestResult.Value.Result.FirstOrDefault(x => x != null && x.RaceCompetitorId == raceCompetitorId)
                : null;

            return competitorInfo != null && competitorInfo.Seen ? RaceCompetitorStatus.Racing : RaceCompetitorStatus.Allocated;
        }
    }

    /// <summary>
    /// Returns false only when the competitor is not active, and true otherwise, even after a
    /// logged exception. The in-memory status is changed first. If the database row is missing,
    /// nothing is committed but the in-memory change stays. Results are refreshed even when the
    /// status was unchanged.
    /// </summary>
    public bool SetCompetitorStatus(int raceCompetitorId, RaceCompetitorStatus status)
    {
        using var _ = _instrumentation.Instrument();

        try
        {
            lock (_lock)
            {
                var activeCompetitor = Race?.ActiveRaceCompetitors.FirstOrDefault(x => x.Id == raceCompetitorId);

                if (activeCompetitor == null)
                    return false;

                if (activeCompetitor.CompetitorStatus != status)
                {
                    activeCompetitor.CompetitorStatus = status;

                    using var context = _serviceLocator.CreateResolutionContext();
                    using var session = context.Resolve<IStatelessSession>();
                    using var transaction = session.BeginTransactionEx();

                    var competitor = session.Get<RaceCompetitor>(raceCompetitorId);

                    if (competitor != null)
                    {
                        competitor.CompetitorStatus = status;

                        session.Update(competitor);
                        transaction.Commit();
                    }
                }
            }

            OnResultsChanged();
        }
        catch (Exception ex)
        {
            _logger.Warn("Error updating competitor status", ex);
        }

        return true;
    }

    /// <summary>
    /// Delegates to the overload, passing true.
    /// </summary>
    public void UpdateWeatherStatus(WeatherStatus status)
    {
        UpdateWeatherStatus(status, true);
    }
}
