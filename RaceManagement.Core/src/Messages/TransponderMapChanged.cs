/*
 * Message that a kart number is now mapped to a transponder id. Both values are fixed at
 * construction.
 */
namespace RaceManagement.Core.Messages
{
    public class TransponderMapChanged
    {
        public TransponderMapChanged(string kartNumber, int transponderId)
        {
            KartNumber = kartNumber;
            TransponderId = transponderId;
        }

        public string KartNumber { get; private set; }
        public int TransponderId { get; private set; }
    }
}
