/*
 * Request combining an EventName with a Dto.Template.EventTemplateArgs object and an
 * ImportEventDetailsInfo BookedEvent; the Response returns NewEventId.
 */
using ObriNoService.Contracts.Dto.Import;
using ObriNoService.Contracts.Dto.Template;

namespace ObriNoService.Contracts.Command
{
    public class CreateEventArgs : CommandArgsBase<CreateEventArgs.Response>
    {
        public static readonly string Command = "CRTEVT";

        public string EventName { get; set; }
        public Dto.Template.EventTemplateArgs TemplateArgs { get; set; }
        /// <summary>
        /// BookedEvent is a reference type and stays null unless set.
        /// </summary>
        public ImportEventDetailsInfo BookedEvent { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
            public int NewEventId { get; set; }
        }
    }
}
