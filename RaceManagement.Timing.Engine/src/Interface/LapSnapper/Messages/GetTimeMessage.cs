/*
 * Request with message id 6100; the base constructor fills in the rest of its header.
 */
namespace RaceManagement.Timing.Engine.Interface.LapSnapper.Messages
{
    public class GetTimeMessage : LapSnapperMessage
    {
        public GetTimeMessage() : base(6100)
        {
        }
    }
}
