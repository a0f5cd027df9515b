namespace ObriNo.Core.Enums
{
    /// <summary>
    /// Progress of a result upload, reported as it goes.
    /// </summary>
    public enum ResultUploadState
    {
        Compiling = 0,
        Uploaded = 1,
        Failed = 2,
        UkartQueued = 3,
        UkartUploaded = 4,
        UkartFailed = 5,
        TkzQueued = 6,
        TkzUploaded = 7,
        TkzFailed = 8
    }
}
