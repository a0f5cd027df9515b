using System;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Upload event result. Only successful for KartScore and KartTrax
    /// </summary>
    public class UploadResultArgs : CommandArgsBase<UploadResultArgs.Response>
    {
        /// <summary>
        /// Arguments for the UPLDEVTRSLT command. UploadId is a Guid that matches an uploaded
        /// event, so a sender that reuses the same value refers to the same upload each time. The
        /// explicit constructor chains to the base constructor so that deserialization still goes
        /// through CommandArgsBase.
        /// </summary>
        public UploadResultArgs() : base() { }

        /// <summary>
        /// The integer ID of the UploadResult command.
        /// </summary>
        /// 
        public static readonly string Command = "UPLDEVTRSLT";

        /// <summary>
        /// The integer ID of the event to be uploaded.
        /// </summary>
        /// 
        public int EventId { get; set; }

        /// <summary>
        /// The date of the event that the session is for
        /// </summary>
        /// 
        public DateTime EventDate { get; set; }

        /// <summary>
        /// Name of the event to use
        /// </summary>
        public string EventName { get; set; }

        /// <summary>
        /// Identifier for event. Will need to change when we can do sub-events
        /// </summary>
        public string EventCode { get; set; }

        /// <summary>
        /// The list of session Ids to upload
        /// </summary>
        public int[] SessionIds { get; set; }

        /// <summary>
        /// The list of merge Ids to upload
        /// </summary>
        public int[] MergeIds { get; set; }

        /// <summary>
        /// Whether to show the upload in the results website event list.
        /// </summary>
        public bool ShowInWebsiteEventList { get; set; }

        /// <summary>
        /// Unique identifier that matches an uploaded event.
        /// </summary>
        public Guid UploadId { get; set; }

        /// <summary>
        /// Response object to acknowledge execution of an UploadResult command.
        /// </summary>
        public class Response : CommandResponseBase
        {
            /// <summary>
            /// LastUpload is nullable, and a null value means the response reports no upload time.
            /// </summary>
            public Response() : base() { }
            /// <summary>
            /// The integer ID of the UploadEventResult command.
            /// </summary>
            /// 
            public override string CommandId => Command;

            /// <summary>
            /// Time at which the last upload happened.
            /// </summary>
            /// 
            public DateTime? LastUpload { get; set; }
        }
    }
}
