namespace RaceManagement.Core.Infrastructure.PubSub
{
    /// <summary>
    /// Hands a received message to the consumers registered for its type.
    /// </summary>
    public interface IMessageHandler
    {
        void Handle(object message);
    }
}
