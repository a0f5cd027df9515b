/*
 * Describes an event and the sessions and merges to include, and gets back a byte array in the
 * Response. The Response is tied to its request because CommandId returns the outer Command
 * string.
 */
using System;
using ObriNoService.Contracts;

namespace ObriNoService.Contracts.Command
{
    public class SaveUploadResultFileArgs : CommandArgsBase<SaveUploadResultFileArgs.Response>
    {
        public int EventId { get; set; }
        public DateTime EventDate { get; set; }
        public string EventName { get; set; }
        public string EventCode { get; set; }
        public int[] SessionIds { get; set; }
        public int[] MergeIds { get; set; }
        public bool ShowInWebsiteEventList { get; set; }

        public static readonly string Command = "SAVUPLDRSLT";
        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get
                {
                    return SaveUploadResultFileArgs.Command;
                }
            }

            /// <summary>
            /// The only payload of the reply; this type does not set a format for its contents.
            /// </summary>
            public byte[] FileData { get; set; }

            public Response()
            {

            }
        }
    }
}
