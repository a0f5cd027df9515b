/*
 * Gives a kart's safety-check state within a race class: its identity and number colours, the last
 * check time (nullable), whether a check is required, and whether the kart is available.
 */
using System;

namespace ObriNoService.Contracts.Dto.Maintenance
{
    public class KartSafetyCheckInfo
    {
        public int KartId { get; set; }

        public int RaceClassId { get; set; }

        public string Number { get; set; }

        public string KartName { get; set; }

        public string NumberBgColour { get; set; }

        public string NumberFgColour { get; set; }

        public DateTime? LastSafetyCheck { get; set; }

        public bool SafetyCheckRequired { get; set; }

        public bool IsAvailable { get; set; }
    }
}
