/*
 * Carries arrive-and-drive import settings as mutable properties with no validation, pairing each
 * option list (tracks, classes, kart assignment types) with a selected value.
 */
using ObriNo.Core.Enums;
using System;

namespace ObriNoService.Contracts.Dto.Import
{
    public class ArriveAndDriveSettings
    {
        public TrackInfo[] Tracks { get; set; }

        /// <summary>
        /// Not checked against Tracks; an unset value reads as 0.
        /// </summary>
        public int SelectedTrackId { get; set; }

        public RaceClassInfo[] Classes { get; set; }

        public int SelectedRaceClassId { get; set; }

        public KartAssignmentType[] KartAssignmentTypes { get; set; }

        public KartAssignmentType SelectedKartAssignmentType { get; set; }

        public DateTime StartTime { get; set; }

        public bool RunIndividualSessions { get; set; }

        /// <summary>
        /// Duration is kept as text rather than a TimeSpan, so nothing here checks its format.
        /// </summary>
        public string RunDuration { get; set; }

        public int DelayBetweenSessions { get; set; }

        public int HideCompeitorAfter { get; set; }

        public bool AutoPrintResult { get; set; }

        public bool AutoPrintLaptimes { get; set; }

        public bool PublishResultsToWeb { get; set; }
    }
}
