/*
 * Holds the settings for building a grand prix event from an imported booking. A core class
 * carries the booking, identifiers, date and start time, and driver count. It also holds the
 * chosen track, class, championship and point schemes, kart assignment, report counts, and stage
 * sizes and durations from practice through finals. A derived class adds the lists to choose from
 * and an Error string. Both are plain get and set properties, so nothing here checks the values
 * against each other.
 */
namespace ObriNoService.Client.Services.Import
{
    using System;
    using System.Collections.Generic;
    using ObriNo.Core.Enums;
    using ObriNo.Core.Model;
    using ObriNoService.Contracts.Dto;
    using ObriNoService.Contracts.Dto.Import;

    public class GrandPrixEventCoreSettings
    {
        public ImportEventDetailsInfo Booking { get; set; }
        /// <summary>
        /// A nullable Guid, unlike the int ids below, so it can be left unset.
        /// </summary>
        public Guid? EventImportId { get; set; }

        public string ExternalEventBookingId { get; set; }

        public string EventName { get; set; }
        public DateTime EventDate { get; set; }
        /// <summary>
        /// Date and start time are held apart, so a caller needing one moment must add them. For
        /// example, an EventDate at midnight plus 09:30:00 gives 09:30 on that day.
        /// </summary>
        public TimeSpan EventStartTime { get; set; }
        public int NumberOfDrivers { get; set; }

        public int SelectedTrackId { get; set; }
        public int SelectedClassId { get; set; }
        public int SelectedChampionshipId { get; set; }
        public short ChampionshipRoundNumber { get; set; }

        public NumberDisplayMode SelectedNumberDisplayOption { get; set; }

        public int SelectedHeatPointsId { get; set; }

        public int HeatChampPointsId { get; set; }

        public KartAssignmentType SelectedKartAssignment { get; set; }
        /// <summary>
        /// A nullable bool, so besides true and false it can stay unset.
        /// </summary>
        public bool? UseTxMap { get; set; }

        /// <summary>
        /// The Num counts are plain ints with no range check here; zero or negative values pass
        /// through unchanged.
        /// </summary>
        public int NumHeatResults { get; set; }

        public int NumHeatCompetitorResults { get; set; }

        public int NumHeatGrids { get; set; }

        public int NumFinalResults { get; set; }

        public int NumFinalGrids { get; set; }

        public int NumFinalCompetitorResults { get; set; }

        public bool PublishResults { get; set; }

        public bool UseSameKartForWholeEvent { get; set; }

        public int MaxPerPractice { get; set; }
        public SessionDuration PracticeDuration { get; set; }

        /// <summary>
        /// Each stage pairs a count with a per-session maximum and a SessionDuration. Quarter, semi
        /// and final stages also carry their own champ points id.
        /// </summary>
        public int HeatsPerDriver { get; set; }
        public int MaxPerHeat { get; set; }
        public SessionDuration HeatDuration { get; set; }

        public int NumberOfQuarterFinals { get; set; }
        public int MaxPerQuarterFinal { get; set; }
        public int QuarterFinalChampPointsId { get; set; }
        public SessionDuration QuarterFinalDuration { get; set; }

        public int NumberOfSemiFinals { get; set; }
        public int MaxPerSemiFinal { get; set; }
        public int SemiFinalChampPointsId { get; set; }
        public SessionDuration SemiFinalDuration { get; set; }

        public int NumberOfFinals { get; set; }
        public int MaxPerFinal { get; set; }
        public int FinalChampPointsId { get; set; }
        public SessionDuration FinalDuration { get; set; }
        public GrandPrixGridCalculationType FinalGridCalculationType { get; set; }
    }

    /// <summary>
    /// Extends the core settings with selection lists and an Error string. The lists have no
    /// initializer, so they are null until assigned.
    /// </summary>
    public class GrandPrixEventSettings : GrandPrixEventCoreSettings
    {
        public List<TrackInfo> Tracks { get; set; }
        public List<RaceClassInfo> Classes { get; set; }
        public bool ShowClassSelection { get; set; }
        public List<ChampionshipInfo> Championships { get; set; }
        public List<PointSchemeInfo> HeatPoints { get; set; }

        public string Error { get; set; }
    }
}
