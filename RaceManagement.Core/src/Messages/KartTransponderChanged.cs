/*
 * Message recording a kart's transponder change with both the old and the new number.
 */
using RaceManagement.Core.Model.Maintenance;

namespace RaceManagement.Core.Messages
{
    public class KartTransponderChanged
    {
        public Kart Kart { get; set; }
        public int OldTransponder { get; set; }
        public int NewTransponder { get; set; }
    }
}
