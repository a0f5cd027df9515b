/*
 * Carries a report raised against a kart, with the kart's number, name and number colours held
 * alongside the KartId.
 */
using System;

namespace ObriNoService.Contracts.Dto.Maintenance
{
    public class KartReportInfo
    {
        public int KartReportId { get; set; }

        public int KartId { get; set; }

        public string Notes { get; set; }

        public DateTime WhenReported { get; set; }

        public string KartNumber { get; set; }

        public string KartName { get; set; }

        public string KartNumberBgColour { get; set; }

        public string KartNumberFgColour { get; set; }

        /// <summary>
        /// Nullable, unlike WhenReported.
        /// </summary>
        public DateTime? WhenAcknowledged { get; set; }
    }
}
