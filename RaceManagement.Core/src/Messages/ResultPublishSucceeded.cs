/*
 * Empty marker message; its type alone signals a successful result publish.
 */
namespace RaceManagement.Core.Messages
{
    public class ResultPublishSucceeded { }
}
