/*
 * Describes one entry in a kart's maintenance history, tagged by a KartMaintenanceHistoryType.
 */
using System;
using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Dto.Maintenance
{
    public class KartMaintenanceHistoryItemInfo
    {
        /// <summary>
        /// A string id, unlike the int ids on the other maintenance types.
        /// </summary>
        public string ItemId { get; set; }

        public DateTime ServiceTime { get; set; }

        public string Code { get; set; }

        public string Description { get; set; }

        public string ChangeBy { get; set; }

        public KartMaintenanceHistoryType Type { get; set; }

        /// <summary>
        /// The lap and hour readings are nullable, so an entry may carry neither.
        /// </summary>
        public int? LapsAtLastChange { get; set; }
        public int? HoursRunAtLastChange { get; set; }

        public ServiceIntervalTypeInfo? ServiceIntervalType { get; set; }
    }
}
