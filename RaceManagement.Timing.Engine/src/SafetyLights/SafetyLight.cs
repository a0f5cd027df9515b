/*
 * Mutable record for one safety light, holding its display order, flag point identity and type,
 * timing sector, and current state, with a flag marking that state as not yet confirmed.
 */
using ObriNo.Core.Enums;
using ObriNo.Core.Model;

namespace RaceManagement.Timing.Engine.SafetyLights
{
    public class SafetyLight {

        public int Sequence { get; set; }
        public int FlagPointId { get; set; }

        public string Code { get; set; }
        public string Name { get; set; }

        public FlagPointType FlagPointType { get; set; }

        public int TimingSector { get; set; }

        public SafetyLightState State { get; set; }

        public bool StateUnconfirmed { get; set; }
    }
}
