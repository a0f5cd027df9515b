/*
 * Carries one competitor's live standing as a flat set of settable properties: entry details,
 * place in the field and on the grid, lap and sector times with best and record flags, estimated
 * times, track status, plate colours, pit data and per-lap entries. It has no logic, so every
 * value and its consistency come from whatever fills it.
 */
using System.Collections.Generic;
using ObriNo.Core.Model;

namespace ObriNoService.Displays
{
    /// <summary>
    /// One competitor's row of a live result as the web publisher sends it. The short lower-case
    /// names are the published JSON names.
    /// </summary>
    public class CurrentCompetitorResult
    {
        public int RaceCompetitorId { get; set; }
        public string CompetitorNumber { get; set; }
        public string CompetitorName { get; set; }
        public string CompetitorClass { get; set; }
        public string CompetitorSubClass { get; set; }
        public string DriverName { get; set; }
        public string Chassis { get; set; }
        public string Engine { get; set; }
        public string Team { get; set; }
        public string ExternalTeamId { get; set; }
        public string Nationality { get; set; }

        /// <summary>
        /// Position and PositionChange are plain ints with no range kept here; GridPosition is a
        /// short, the same width the grid command assigns.
        /// </summary>
        public int Position { get; set; }
        public int PositionChange { get; set; }
        public short GridPosition { get; set; }
        /// <summary>
        /// Gap and Behind are strings whose formatting is fixed by the code that fills them, while
        /// GapDelta is a TimeStamp.
        /// </summary>
        public string Gap { get; set; }
        public TimeStamp GapDelta { get; set; }
        public string Behind { get; set; }

        public short NumberOfLaps { get; set; }
        public TimeStamp RaceTime { get; set; }
        public TimeStamp RunningTime { get; set; }
        public TimeStamp LastLaptime { get; set; }
        public TimeStamp BestLaptime { get; set; }
        public int BestLapNumber { get; set; }
        public bool IsCurrentLapPBestLap { get; set; }
        public bool IsBestLapInRace { get; set; }
        public bool IsCurrentLapNewRecord { get; set; }
        public bool IsBestLapNewRecord { get; set; }

        /// <summary>
        /// Splits are nullable, so a sector not yet timed can be left empty instead of zero.
        /// </summary>
        public TimeStamp? Split1 { get; set; }
        public TimeStamp? Split2 { get; set; }
        public TimeStamp? Split3 { get; set; }
        public bool IsBestSector1 { get; set; }
        public bool IsBestSector2 { get; set; }
        public bool IsBestSector3 { get; set; }

        /// <summary>Personal best sector 1 to 3.</summary>
        public bool pbs1 { get; set; }
        public bool pbs2 { get; set; }
        public bool pbs3 { get; set; }

        /// <summary>Estimated lap time.</summary>
        public TimeStamp el { get; set; }

        /// <summary>Estimated sector 1 to 3 times.</summary>
        public TimeStamp? es1 { get; set; }
        public TimeStamp? es2 { get; set; }
        public TimeStamp? es3 { get; set; }

        /// <summary>Current sector.</summary>
        public int cs { get; set; }

        /// <summary>
        /// Each status flag is a separate boolean set on its own.
        /// </summary>
        public bool Seen { get; set; }
        public bool InPit { get; set; }
        public bool Retired { get; set; }
        public bool TakenChequered { get; set; }
        public bool IsOnCurrentLap { get; set; }

        /// <summary>Number plate background and text colours.</summary>
        public string nbc { get; set; }
        public string nfc { get; set; }

        /// <summary>First letter of the tyre type, or "NA".</summary>
        public string TyreType { get; set; }

        public int NumberOfStops { get; set; }

        /// <summary>Last pit exit time.</summary>
        public TimeStamp? lpe { get; set; }

        /// <summary>
        /// Holds the publisher's own CompetitorLap entries; as a reference left unset it stays
        /// null.
        /// </summary>
        public List<CompetitorLap> Laps { get; set; }
    }
}
