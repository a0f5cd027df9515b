/*
 * Immutable record of one competitor's sector, bounded by a start and an end passing, with lap
 * number, pit and yellow-flag flags and a gap. The sector time is derived from the two passings
 * rather than stored. A sector may have no RaceCompetitor, and then the id and number fall back to
 * transponder-based and placeholder values.
 */
using ObriNo.Core.Model;

namespace RaceManagement.Core.Model;

[System.Diagnostics.DebuggerDisplay("RC={RaceCompetitorId} [{CompetitorNumber} Lap:{LapNumber}, Time:{SectorTime}]")]
public struct CompetitorSector
{
    public CompetitorSector(
        RaceCompetitor raceCompetitor,
        int transponder,
        int displayTransponder,
        short lapNumber,
        Passing startPassing,
        Passing endPassing,
        bool viaPit,
        bool isYellowFlag,
        TimeStamp gap)
    {
        RaceCompetitor = raceCompetitor;
        Transponder = transponder;
        DisplayTransponder = displayTransponder;
        LapNumber = lapNumber;
        StartPassing = startPassing;
        EndPassing = endPassing;
        ViaPit = viaPit;
        IsYellowFlag = isYellowFlag;
        Gap = gap;
    }

    public RaceCompetitor RaceCompetitor { get; }

    public int Transponder { get; private set; }

    public int DisplayTransponder { get; }

    /// <summary>
    /// With no competitor, the negated display transponder stands in as the id, so display
    /// transponder 1234 yields -1234.
    /// </summary>
    public int RaceCompetitorId
    {
        get
        {
            if (RaceCompetitor != null) return RaceCompetitor.Id;
            return DisplayTransponder * -1;
        }
    }


    public short LapNumber { get; }


    public Passing StartPassing { get; }

    public Passing EndPassing { get; }

    /// <summary>
    /// Only the first item of each passing's primary timestamp is used: a start at 10.0 s and an
    /// end at 42.5 s give 32.5 s.
    /// </summary>
    public TimeStamp SectorTime => EndPassing.PrimaryTimestamp.Item1 - StartPassing.PrimaryTimestamp.Item1;

    public bool ViaPit { get; }

    public bool IsYellowFlag { get; }

    public TimeStamp Gap { get; }

    public string CompetitorNumber
    {
        get
        {
            // "??" is shown when the sector has no competitor attached.
            if (RaceCompetitor != null) return RaceCompetitor.CompetitorNumber;
            return "??";

        }
    }
}
