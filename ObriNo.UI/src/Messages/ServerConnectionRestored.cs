namespace ObriNo.UI.Messages
{
    /// <summary>
    /// Tells that the connection to the timing service is back and resynchronised.
    /// </summary>
    public class ServerConnectionRestored
    {
    }
}
