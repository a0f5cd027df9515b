namespace RaceManagement.Core.Infrastructure.PubSub
{
    /// <summary>
    /// Marks a type as a message that can be published between applications.
    /// </summary>
    public interface IMessage
    {
    }
}
