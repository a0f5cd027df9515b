namespace RaceManagement.Timing.Engine.Interface.LapSnapper.Messages
{
    /// <summary>
    /// Resposne message to <see cref="ConnectMessage"/>.
    /// </summary>
    public class ConnectErrorMessage : LapSnapperResponseMessage
    {
        public ConnectErrorMessage() : base()
        {
        }
    }
}
