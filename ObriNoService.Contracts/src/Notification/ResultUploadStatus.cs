/*
 * Notification payload with a constant Key reporting an upload, identified by a Guid, with its
 * state enum and message text.
 */
using ObriNo.Core.Enums;
using System;

namespace ObriNoService.Contracts.Notification
{
    public class ResultUploadStatus
    {
        public const string Key = "N_UPLDSTSCHG";

        public Guid UploadId { get; set; }
        public ResultUploadState State { get; set; }
        public string Message { get; set; }
    }
}
