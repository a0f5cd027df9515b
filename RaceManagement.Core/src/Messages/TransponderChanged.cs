/*
 * Message carrying a Transponder object that has changed, without publisher id.
 */
using RaceManagement.Core.Model;

namespace RaceManagement.Core.Messages
{
    public class TransponderChanged
    {
        public Transponder Transponder { get; set; }
    }
}
