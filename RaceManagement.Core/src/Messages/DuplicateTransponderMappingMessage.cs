/*
 * Message wrapping a StringBuilder listing duplicate transponder mappings; the builder is held by
 * reference, so later appends to it show through.
 */
using System.Text;

namespace RaceManagement.Core.Messages
{
    public class DuplicateTransponderMappingMessage
    {
        public DuplicateTransponderMappingMessage(StringBuilder duplicates)
        {
            Duplicates = duplicates;
        }

        public StringBuilder Duplicates { get; private set; }
    }
}
