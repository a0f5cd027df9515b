/*
 * Request and response shapes for the CRTCMPEVT command: a name and an array of group template
 * arguments go in, and the new event's integer id comes back.
 */
using ObriNoService.Contracts.Dto.Template;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Builds one event from several group templates.
    /// </summary>
    public class CreateCompositeEventArgs : CommandArgsBase<CreateCompositeEventArgs.Response>
    {
        public static readonly string Command = "CRTCMPEVT";
        
        public string Name { get; set; }

        public Dto.Template.EventTemplateArgs[] GroupEventInfos { get; set; }

        public class Response : CommandResponseBase
        {
            /// <summary>
            /// The response reuses the outer class's Command value, so both sides carry the same
            /// identifier.
            /// </summary>
            public override string CommandId => Command;
            public int NewEventId { get; set; }
        }
    }
}
