namespace ObriNo.UI.Messages
{
    /// <summary>
    /// Tells that the connection to the timing service was lost.
    /// </summary>
    public class ServerConnectionLost
    {
    }
}
