/*
 * Data carrier for an event's settings, with two computed flags. IsImported reads BookingEventId
 * and IsMultiDayEvent compares the calendar days of the start and end dates.
 */
using System;
using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Dto
{
    /// <summary>
    /// Event settings the timing screens work with.
    /// </summary>
    public class EventSettingsInfo
    {
        public int EventId { get; set; }
        public int PromoterId { get; set; }
        public string Name { get; set; }
        public EventType EventType { get; set; }
        public DateTime EventStartDate { get; set; }
        public DateTime EventEndDate { get; set; }
        public bool RetainKartAcrossSessions { get; set; }
        public bool UseTransponderMap { get; set; }
        public bool IsTeamEvent { get; set; }
        public string BookingEventId { get; set; }
        public EventSource EventSource { get; set; }
        public bool CanResyncCompetitors { get; set; }
        public NumberDisplayMode DriverNumberDisplayMode { get; set; }
        public bool ShowGridGeneration { get; set; }
        public EventCompetitorType CompetitorType { get; set; }
        public GridReportFormat DefaultGridReportFormat { get; set; }
        public bool FirstHeatInOrderOfEntry { get; set; }
        public bool ShowNationality { get; set; }
        public int TrackId { get; set; }
        public bool IsChampEvent { get; set; }
        public bool HasKarts { get; set; }

        /// <summary>
        /// True only when BookingEventId holds something other than blank text or the literal "0",
        /// so a null, empty, whitespace or "0" booking id all count as not imported.
        /// </summary>
        public bool IsImported => !string.IsNullOrWhiteSpace(BookingEventId) && BookingEventId != "0";

        /// <summary>
        /// Compares dates only, without time of day: a start of 10:00 on day 1 and an end of 09:00
        /// on day 2 is multi-day, while 08:00 to 23:00 on one day is not.
        /// </summary>
        public bool IsMultiDayEvent => EventEndDate.Date > EventStartDate.Date;
    }
}
