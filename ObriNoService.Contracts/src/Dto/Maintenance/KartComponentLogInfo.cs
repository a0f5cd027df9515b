/*
 * Pairs a kart component with its last work time, null when none is recorded, and who changed it.
 */
using System;

namespace ObriNoService.Contracts.Dto.Maintenance
{
    public class KartComponentLogInfo
    {
        public int KartComponentId { get; set; }

        public string Description { get; set; }

        public DateTime? LastWork { get; set; }
        public string ChangedBy { get; set; }
    }
}
