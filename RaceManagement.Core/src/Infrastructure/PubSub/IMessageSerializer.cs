namespace RaceManagement.Core.Infrastructure.PubSub
{
    /// <summary>
    /// Turns messages into bytes for sending between applications and back.
    /// </summary>
    public interface IMessageSerializer
    {
        byte[] Serialize<T>(T obj);

        object Deserialize(byte[] data);
    }
}
