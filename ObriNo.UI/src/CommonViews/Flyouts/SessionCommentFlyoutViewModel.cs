/*
 * Backs a flyout on the left for editing a session's comment, which is saved automatically. Each
 * change to Comment restarts a one-shot 500 ms timer, and when the timer fires the comment is sent
 * to the timing service. Show first saves any pending edit for the previous session, then switches
 * to the new session and loads its comment.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using MahApps.Metro.Controls;
using Timer = System.Timers.Timer;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public class SessionCommentFlyoutViewModel : FlyoutBaseViewModel, ISessionCommentFlyoutViewModel
    {
        private readonly ITimingServiceClient _timingServiceClient;
        /// <summary>
        /// One timer per key, created on first use and reused afterwards.
        /// </summary>
        private readonly Dictionary<string, Timer> _timers = new Dictionary<string, Timer>();
        private string _comment;
        private string _error;
        private int _sessionId;

        public SessionCommentFlyoutViewModel(ITimingServiceClient timingServiceClient)
            : base("SessionComment", "Comment", Position.Left)
        {
            _timingServiceClient = timingServiceClient;
        }

        public string Comment
        {
            get => _comment;
            set
            {
                Set(ref _comment, value);
                // Typing at 0, 200 and 400 ms saves once at about 900 ms. Setting Comment from the
                // loaded value in Show also starts the timer, so the loaded comment is sent back
                // 500 ms later.
                Delay("CompetitorName", 500, async () =>
                {
                    await UpdateComment();
                });
            }
        }
        public string Error
        {
            get => _error;
            set => Set(ref _error, value);
        }

        public async Task Show(int sessionId)
        {
            try
            {
                // The pending save runs while _sessionId still holds the previous session, before
                // it is overwritten below.
                if (_timers.TryGetValue("CompetitorName", out var pending) && pending.Enabled)
                {
                    pending.Stop();
                    await UpdateComment();
                }
                _sessionId = sessionId;
                IsOpen = true;

                var comment = await _timingServiceClient.GetSessionComment(sessionId);
                if (comment.Success)
                {
                    Comment = comment.Comment;
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Sends the current Comment for _sessionId and shows the service's error text if the save
        /// fails.
        /// </summary>
        public async Task UpdateComment()
        {
            Error = null;
            var result = await _timingServiceClient.UpdateSessionComment(_sessionId, Comment);
            if (!result.Success)
            {
                Error = result.Error;
            }
        }
        /// <summary>
        /// A pending timer is not stopped, so an edit made just before closing is still saved.
        /// </summary>
        public void Done()
        {
            IsOpen = false;
        }

        /// <summary>
        /// The action is bound only when the timer is created, so later calls with the same key
        /// keep the first action and only restart the countdown.
        /// </summary>
        private void Delay(string key, double delay, Action action)
        {
            if (!_timers.TryGetValue(key, out var timer))
            {
                // AutoReset false makes each Start fire at most once. Elapsed is raised on a
                // thread-pool thread, not the UI thread.
                timer = new Timer(delay) { AutoReset = false };
                timer.Elapsed += (sender, args) => action();
                _timers[key] = timer;
            }
            timer.Stop();
            timer.Start();
        }
    }
}
