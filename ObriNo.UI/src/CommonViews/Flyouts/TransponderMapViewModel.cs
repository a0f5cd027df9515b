/*
 * One row of the transponder map: a kart number, a transponder id and a message that decides
 * IsValid. Setting KartNumber or TransponderId runs ValidateCallback, which the owner uses to
 * check and save the row. UpdateTransponder changes the id without running it.
 */
using System;
using ObriNo.Core.UI.Infrastructure;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public class TransponderMapViewModel : NotifyObject
    {
        private bool _isKartNumberInvalid;
        private bool _isNew;
        private string _kartNumber;
        private string _message;
        private int _transponderId;

        public string KartNumber
        {
            get => _kartNumber;
            set
            {
                Set(ref _kartNumber, value);
                // The callback runs after every set, even when the value is unchanged.
                ValidateCallback?.Invoke(this);
            }
        }
        public int TransponderId
        {
            get => _transponderId;
            set
            {
                Set(ref _transponderId, value);
                ValidateCallback?.Invoke(this);
            }
        }
        public string Message
        {
            get => _message;
            set
            {
                Set(ref _message, value);
                // IsValid is derived from Message, so its change is raised here.
                NotifyOfPropertyChange(nameof(IsValid));
            }
        }
        public bool IsNew
        {
            get => _isNew;
            set => Set(ref _isNew, value);
        }
        public bool IsValid => string.IsNullOrWhiteSpace(Message);
        public bool IsKartNumberInvalid
        {
            get => _isKartNumberInvalid;
            set => Set(ref _isKartNumberInvalid, value);
        }
        /// <summary>
        /// Null until assigned, so values set before it do not trigger a check.
        /// </summary>
        public Action<TransponderMapViewModel> ValidateCallback { get; set; }

        /// <summary>
        /// Writes the field directly so the callback does not run, then raises the change so the
        /// view refreshes.
        /// </summary>
        public void UpdateTransponder(int transponderId)
        {
            _transponderId = transponderId;
            NotifyOfPropertyChange(nameof(TransponderId));
        }
    }
}
