/*
 * Message carrying an integer exit code for whoever handles it.
 */
namespace RaceManagement.Core.Messages
{
    public class ExitMessage
    {
        public int ExitCode { get; set; }
    }
}
