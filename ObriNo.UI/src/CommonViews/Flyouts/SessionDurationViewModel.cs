/*
 * Represents one session row in the duration flyout. It keeps the duration passed at construction
 * so that HasChanges can compare against it, and it reports an unparseable duration to bound
 * editors through IDataErrorInfo.
 */
using System.ComponentModel;
using ObriNo.Core.Model;
using ObriNo.Core.UI.Infrastructure;
using ObriNoService.Contracts.Dto;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public class SessionDurationViewModel : NotifyObject, IDataErrorInfo
    {
        private string _duration;
        private readonly string _originalDuration;

        public SessionDurationViewModel(int sessionId, string name, string sessionTypeCode, string duration, SessionListStatusInfo status, System.DateTime? actualStartTime)
        {
            SessionId = sessionId;
            SessionTypeCode = sessionTypeCode;
            Name = name;

            _originalDuration = duration;
            Duration = duration;
            
            // Any status other than NotStarted, or any actual start time, marks the session as
            // started.
            HasStarted = actualStartTime.HasValue || status != SessionListStatusInfo.NotStarted;
        }

        public int SessionId { get; }

        public string SessionTypeCode { get; }

        public string Name { get; }

        public bool HasStarted { get; }

        /// <summary>
        /// The comparison ignores case, so a change in letter case alone does not count as a
        /// change.
        /// </summary>
        public bool HasChanges => !_originalDuration.Equals(Duration, System.StringComparison.OrdinalIgnoreCase);

        public string Duration
        {
            get { return _duration; }
            set
            {
                // Text that SessionDuration can parse is stored in its EditValue form; text that
                // cannot be parsed is kept as typed so the validation error stays visible.
                Set(ref _duration, SessionDuration.TryParse(value, out var sessionDuration) ? sessionDuration.EditValue : value);
            }
        }

        /// <summary>
        /// Only the Duration column reports an error; any other column, or a valid duration, gives
        /// null.
        /// </summary>
        public string this[string columnName] => columnName == nameof(Duration) && !IsDurationValid() ? "Session duration is not valid" : null;

        public string Error { get; private set; }

        /// <summary>
        /// Save relies on this check to block saving while any row is invalid.
        /// </summary>
        public bool IsDurationValid() => SessionDuration.TryParse(Duration, out var dummy);
    }
}
