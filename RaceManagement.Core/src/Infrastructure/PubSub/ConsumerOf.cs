namespace RaceManagement.Core.Infrastructure.PubSub
{
    /// <summary>
    /// A consumer registered in ConsumerRegistry for messages of type T.
    /// </summary>
    public interface ConsumerOf<T>
    {
        void Consume(T message);
    }
}
