namespace RaceManagement.Exports
{
    /// <summary>
    /// Outcome of an upload: whether it succeeded and, when it did not, why.
    /// </summary>
    public class UploadResult
    {
        public UploadResult(bool success)
        {
            Success = success;
        }

        public bool Success { get; }

        public string ErrorMessage { get; set; }
    }
}
