using System;
using System.Collections.Generic;
using ObriNo.Core.Enums;
using RaceManagement.Core.Model;

namespace ObriNoService.Integrations.Import
{
    /// <summary>
    /// An event loaded from a booking source with its classes, competitors and heats; kept by
    /// ImportClient under ImportId until the event is created from it.
    /// </summary>
    public class ImportEventDetails
    {
        public Guid ImportId { get; set; }

        public Promoter Promoter { get; set; }

        public EventSource EventSource { get; set; }

        /// <summary>
        /// The address the event was loaded from.
        /// </summary>
        public string ImportUri { get; set; }

        public string ExternalEventId { get; set; }

        public string ExternalRef { get; set; }

        public string EventName { get; set; }

        public DateTime EventDate { get; set; }

        public ImportEventType Type { get; set; }

        public bool IsTeamEvent { get; set; }

        public string TrackCode { get; set; }

        public string TrackName { get; set; }

        public int BookedCompetitors { get; set; }

        public int RegisteredCompetitors { get; set; }

        public IEnumerable<ImportClassGroup> ClassGroups { get; set; }

        public IEnumerable<ImportHeat> ImportHeats { get; set; }

        public string[] Warnings { get; set; }
    }
}
