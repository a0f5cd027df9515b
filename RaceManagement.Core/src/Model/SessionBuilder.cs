/*
 * Turns qualifying results into starting grids for new or existing races. BuildQualifications gets
 * an ordered list from CreateQualifications, which in this base class returns an empty list, empty
 * text and zero. It then moves penalised competitors back and can reverse the eligible front of
 * the grid. ApplyQualifications spreads that list across the target races in order and appends
 * repechage qualifiers. CreateSessions then turns each race into a new Session or updates the one
 * it already has. The three public steps are meant to run in that order, and each one passes along
 * the same Qualification objects, whose Position it changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Extensions;
using ObriNo.Core.Model;
using RaceManagement.Core.Model.Penalties;

namespace RaceManagement.Core.Model;

public partial class SessionBuilder
{
    private readonly IReadOnlyCollection<Session> _qualifyingSessions;
    private readonly IReadOnlyCollection<Merge> _qualifyingMerges;
    private readonly int _reverseTop;
    private readonly bool _reverseDnf;
    private readonly bool _reverseDns;
    private readonly bool _reverseDsq;

    protected SessionBuilder(IReadOnlyCollection<Session> qualifyingSessions, IReadOnlyCollection<Merge> qualifyingMerges, bool splitByClass, int reverseTop, bool splitBySubClass, bool reverseDnf, bool reverseDns, bool reverseDsq)
    {
        _qualifyingSessions = qualifyingSessions;
        _qualifyingMerges = qualifyingMerges;
        SplitByClass = splitByClass;
        SplitBySubClass = splitBySubClass;
        _reverseTop = reverseTop;
        _reverseDnf = reverseDnf;
        _reverseDns = reverseDns;
        _reverseDsq = reverseDsq;
    }

    public bool SplitByClass { get; set; }
    public bool SplitBySubClass { get; set; }

    public IReadOnlyCollection<Session> QualifyingSessions => _qualifyingSessions;

    public IReadOnlyCollection<Merge> QualifyingMerges => _qualifyingMerges;

    public (List<Qualification> qualifications, string logText, double logMultiplier) BuildQualifications(Event evt)
    {
        // Penalties from every qualifying session are pooled, so a competitor penalised in two
        // sessions gets both totals.
        var (qualifications, logText, logMultiplier) = CreateQualifications(evt, _qualifyingSessions, _qualifyingMerges);

        var gridPenalties = _qualifyingSessions.SelectMany(s => s.Penalties.OfType<GridPenalty>()).ToList();
        ApplyGridPenalties(qualifications, gridPenalties);

        // Example: reverseTop 3 and A,B,C,D,E all eligible gives C,B,A,D,E. An ineligible
        // competitor does not end the reversed block. With A, B (DNF, not reversed), C, D and
        // reverseTop 2, the result is C,A,B,D.
        if (_reverseTop > 0)
        {
            var reversedTop = new List<Qualification>();
            var newTop = new List<Qualification>();
                
            foreach (var q in qualifications)
            {
                if (reversedTop.Count < _reverseTop && ShouldReverse(q))
                {
                    reversedTop.Insert(0, q);
                }
                else
                {
                    newTop.Add(q);
                }
            }

            qualifications = reversedTop.Concat(newTop).ToList();

            // Positions are renumbered from zero only when a reversal ran; otherwise they keep the
            // values left by the penalty step.
            for (short i = 0; i < qualifications.Count; i++)
            {
                qualifications[i].Position = i;
            }
        }

        return (qualifications, logText, logMultiplier);
    }

    /// <summary>
    /// The checks run in order: DSQ, then DNS, then DNF. So a competitor flagged both DSQ and DNF
    /// follows only the DSQ setting. Anyone with none of the flags is always eligible.
    /// </summary>
    private bool ShouldReverse(Qualification q)
    {
        if (q.Dsq)
        {
            return _reverseDsq;
        }
            
        if (q.Dns)
        {
            return _reverseDns;
        }

        return !q.Dnf || _reverseDnf;
    }

    /// <summary>
    /// Every race is cleared first, so races that receive nothing end up empty. TakeWhile reads the
    /// captured theQuals on each step, so it sees each reassignment and stops as soon as
    /// AddQualifications leaves nothing over.
    /// </summary>
    public virtual void ApplyQualifications(IEnumerable<Qualification> qualifications, List<NewRaceInfo> newRaces)
    {
        foreach (var sessionInfo in newRaces)
        {
            sessionInfo.Clear();
        }

        // Copying into a list stops the caller's sequence from being enumerated again by Any and
        // by each AddQualifications call.
        IEnumerable<Qualification> theQuals = new List<Qualification>(qualifications);
        foreach (var newSession in newRaces.TakeWhile(session => theQuals.Any()))
        {
            theQuals = newSession.AddQualifications(theQuals);
            AddRepechageDrivers(newSession);
        }
    }

    /// <summary>
    /// Repechage qualifiers are added only for an existing session whose repechage result is
    /// confirmed. A null NumberToQualify becomes 0, so no one is added.
    /// </summary>
    private void AddRepechageDrivers(NewRaceInfo session)
    {
        if (session.ExistingSession == null)
        {
            return;
        }

        var repechage = session.ExistingSession.Repechage;

        if (repechage is not { Status: RaceStatus.ResultConfirmed })
        {
            return;
        }

        // Repechage qualifiers are numbered on from the highest position in the race. If the top
        // position is 9, they get 10, 11 and so on.
        var position = (short) (session.Qualifications.Max(x => x.Position) + 1);
        // Null results are filtered out before Take, so the count applies to real results only.
        // Each qualifier's DNF and DNS flags come from the negated Finisher and Starter values.
        foreach (var q in repechage.ConfirmedResults.Where(x => x != null).Take((int) session.ExistingSession.NumberToQualify.GetValueOrDefault()).Select(cr => new Qualification(cr.RaceCompetitor.EventCompetitor, position++, $"{cr.Position.ToPosition()} in {repechage.Name}", Enumerable.Empty<string>(), cr.RaceCompetitor?.Drivers, !cr.Finisher, !cr.Starter, cr.IsExcluded)))
        {
            session.AddQualification(q);
        }
    }

    protected virtual (List<Qualification> qualifications, string qualificationText, double percentage) CreateQualifications(Event evt, IReadOnlyCollection<Session> qualifyingSessions, IReadOnlyCollection<Merge> qualifyingMerges)
        => (new List<Qualification>(), string.Empty, 0);

    public virtual Session CreateSession(List<Qualification> qualification)
        => throw new NotImplementedException();

    /// <summary>
    /// Each competitor's penalties are grouped and then handled one competitor at a time, starting
    /// with the one furthest back on the grid. A competitor with no qualification gets Position 0
    /// here, and ApplyPenalty then ignores them.
    /// </summary>
    protected void ApplyGridPenalties(List<Qualification> qualifications, IEnumerable<GridPenalty> gridPenalties)
    {
        var ordered = gridPenalties.ToLookup(x => x.Competitor.EventCompetitorId).Select(x => new
        {
            EventCompetitorId = x.Key, 
            Position = qualifications.Where(q => q.EventCompetitorId == x.Key).Select(q => q.Position).FirstOrDefault(),
            Penalties = x.OrderBy(p => p.WhenApplied).ToList()
        }).OrderByDescending(x => x.Position).ToList();

        foreach (var grouping in ordered)
        {
            ApplyPenalty(qualifications, grouping.EventCompetitorId, grouping.Penalties);
        }
    }

    protected void ApplyPenalty(List<Qualification> qualifications, int eventCompetitorId, List<GridPenalty> penalties)
    {
        if (penalties.Count == 0)
        {
            return;
        }

        var index = qualifications.Count - 1;
        // The loop tests every index down to 0. A competitor who is not found is left untouched.
        for (; index >= 0; index--)
        {
            if (qualifications[index].EventCompetitorId == eventCompetitorId)
            {
                break;
            }
        }

        if (index < 0)
        {
            return;
        }

        // All of the competitor's penalty values are added up and the total is cast to int, which
        // drops any fractional part.
        var gridSteps = (int) penalties.Sum(x => x.Penalty);
        var endIndex = index + gridSteps;

        // The full total is recorded even when the end of the grid stops the move short.
        qualifications[index].Penalties += gridSteps;

        // Each pass swaps the car with the one behind it and corrects both positions. Example:
        // A0,B1,C2,D3 with a 2-place penalty on B goes to A,C,B,D and then A,C,D,B, with B at 3.
        // The move stops at the last slot.
        for (; index < qualifications.Count - 1 && index < endIndex; index++)
        {
            var driverInQ = qualifications[index];
            var driverBehind = qualifications[index + 1];

            driverInQ.Position += 1;
            driverBehind.Position -= 1;

            qualifications[index] = driverBehind;
            qualifications[index + 1] = driverInQ;
        }
    }

    /// <summary>
    /// A race with no existing session gets a new Session added to the event. A race with an
    /// existing session has its competitor list brought into line with the qualifications.
    /// </summary>
    public virtual List<Session> CreateSessions(Event @event, List<NewRaceInfo> newRaces)
    {
        var sessions = new List<Session>();

        newRaces.ForEach(ns =>
        {
            if (ns.ExistingSession == null)
            {
                var session = new Session();
                // Adding 0 to the list keeps Max from failing when the event has no sessions yet,
                // so the first new session is numbered 1. The maximum is worked out again for each
                // race.
                var number = @event.Sessions.Select(session => session.Number).Concat(new[] {0}).Max();

                session.Number = number + 1;
                session.Track = @event.Track;
                session.Name = ns.RaceName;
                session.SessionType = ns.SessionType;
                session.Duration = ns.Duration;
                if (ns.HeatPointsScheme != null)
                {
                    foreach (var scheme in ns.HeatPointsScheme)
                    {
                        session.PointSchemes.Add(new SessionPointScheme
                        {
                            PointScheme = scheme,
                            PointSchemeType = PointSchemeType.Heat
                        });
                    }
                }

                if (ns.ChampPointsScheme != null)
                {
                    foreach (var scheme in ns.ChampPointsScheme)
                    {
                        session.PointSchemes.Add(new SessionPointScheme
                        {
                            PointScheme = scheme,
                            PointSchemeType = PointSchemeType.Champ
                        });
                    }
                }

                session.GridType = ns.GridType;
                session.PublishLiveResults = true;
                session.SplitGridByClass = ns.SplitByClass;
                session.SplitGridBySubClass = ns.SplitBySubClass;

                short grid = 0;
                // Grid slots follow the order of the race's qualifications, starting at 0.
                foreach (var q in ns.Qualifications)
                {
                    q.AddToSession(session, grid++);
                }

                @event.AddSession(session);

                sessions.Add(session);
            }
            else
            {
                // This starts as every current competitor. Each one matched by a qualification is
                // crossed off, and whoever remains is removed afterwards.
                var competitorsToRemove = ns.ExistingSession.RaceCompetitors.Select(raceCompetitor => raceCompetitor.EventCompetitorId).ToList();
                short grid = 0;
                foreach (var q in ns.Qualifications)
                {
                    var qualification = q;
                    var rc = ns.ExistingSession.RaceCompetitors.FirstOrDefault(x => x.EventCompetitorId == qualification.EventCompetitorId);
                    if (rc == null)
                    {
                        q.RaceCompetitor.GridPosition = grid++;
                        ns.ExistingSession.AddCompetitor(q.RaceCompetitor);
                    }
                    else
                    {
                        competitorsToRemove.Remove(qualification.EventCompetitorId);
                        rc.GridPosition = grid++;
                        rc.Qualification = qualification.QualificationText;
                        rc.QualificationBreakdown = qualification.QualificationBreakdown.ToList();
                        // Competitors who qualify again have any earlier removal flag cleared.
                        rc.Removed = false;
                    }
                }

                // Removal runs after the loop and uses ids captured before it, so competitors
                // added in the loop are never removed.
                competitorsToRemove.ForEach(x => ns.ExistingSession.RemoveCompetitor(ns.ExistingSession.RaceCompetitors.First(rc => rc.EventCompetitorId == x)));

                sessions.Add(ns.ExistingSession);
            }
        });

        return sessions;
    }
}
