namespace RaceManagement.Timing.Engine.Interface.LapSnapper.Messages
{
    /// <summary>
    /// Response message to <see cref="DecoderTimeMessage"/>.
    /// </summary>
    public class DecoderTimeErrorMessage : LapSnapperResponseMessage
    {
        public DecoderTimeErrorMessage() : base()
        {
        }
    }
}
