/*
 * Registers the exclude from meeting command under its name, with ExcludeFromMeetingImpl doing the
 * work.
 */
using ObriNoService.Contracts.Command;


namespace ObriNoService.Command
{
    public class ExcludeFromMeeting:CommandBase<ExcludeFromMeetingArgs,ExcludeFromMeetingArgs.Response, ExcludeFromMeetingImpl>
    {
        public override string Name
        {
            get { return ExcludeFromMeetingArgs.Command; }
        }
    }
}
