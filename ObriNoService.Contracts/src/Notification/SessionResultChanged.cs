/*
 * Notification payload with a constant Key, wrapping a current session result and a publish flag.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Notification
{
    public class SessionResultChanged
    {
        public const string Key = "N_RESULT";

        public SessionCurrentResult Result { get; set; }
        public bool PublishResult { get; set; }
    }
}
