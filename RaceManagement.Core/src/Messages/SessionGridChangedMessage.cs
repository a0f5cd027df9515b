/*
 * Plain message naming a session whose grid changed, without publisher id.
 */
namespace RaceManagement.Core.Messages
{
    public class SessionGridChangedMessage
    {
        public int SessionId { get; set; }
    }
}
