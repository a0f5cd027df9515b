using System;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Windows.Input;
using Caliburn.Micro;
using ObriNo.Core.UI.Infrastructure;
using MahApps.Metro.Controls;

namespace ObriNo.UI.Infrastructure
{
    /// <summary>
    /// Base of the side-panel view models: the panel's name, header and side, and whether it is
    /// open. IsOpenStateChanged gives the current state at once and then every change.
    /// </summary>
    public abstract class FlyoutBaseViewModel : PropertyChangedBase, IFlyoutBaseViewModel
    {
        private readonly BehaviorSubject<bool> _isOpenStateChanged = new BehaviorSubject<bool>(false);
        private string _header;
        private bool _isOpen;
        private Position _position;

        protected FlyoutBaseViewModel(string name, string header, Position position = Position.Right)
        {
            LeaderboardName = name;
            _header = header;
            _position = position;
            CloseFlyout = new RelayCommand(async () => await TryCloseFlyout());
        }

        public string LeaderboardName { get; }

        public string Header
        {
            get => _header;
            set => Set(ref _header, value);
        }

        public Position Position
        {
            get => _position;
            set => Set(ref _position, value);
        }

        public bool IsOpen
        {
            get => _isOpen;
            set
            {
                if (Set(ref _isOpen, value))
                {
                    IsOpenChanged(value);
                    _isOpenStateChanged.OnNext(value);
                }
            }
        }

        public IObservable<bool> IsOpenStateChanged => _isOpenStateChanged;

        /// <summary>
        /// Closes the panel when CanClose agrees.
        /// </summary>
        public ICommand CloseFlyout { get; }

        public void Toggle()
        {
            IsOpen = !IsOpen;
        }

        /// <summary>
        /// Runs after IsOpen changed and before the change is published.
        /// </summary>
        protected virtual void IsOpenChanged(bool isOpen)
        {
        }

        /// <summary>
        /// Whether the close button may close the panel; a panel with pending work may ask first.
        /// </summary>
        protected virtual Task<bool> CanClose()
        {
            return Task.FromResult(true);
        }

        private async Task TryCloseFlyout()
        {
            if (await CanClose())
            {
                IsOpen = false;
            }
        }
    }
}
