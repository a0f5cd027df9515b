using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Input;

namespace ObriNo.UI.Infrastructure
{
    /// <summary>
    /// Routes the key presses of the main window to registered handlers; the newest handler of a
    /// key is asked first, and the first that returns true handles the press.
    /// </summary>
    public class KeyHandler : IKeyHandler
    {
        public static readonly KeyHandler Instance = new KeyHandler();

        private readonly List<Tuple<Key, Func<Key, bool>>> _handlers = new List<Tuple<Key, Func<Key, bool>>>();
        private readonly object _lock = new object();

        private KeyHandler()
        {
        }

        /// <summary>
        /// Starts handling the window's key presses before its controls see them.
        /// </summary>
        public void Initialize(Window window)
        {
            window.PreviewKeyDown += OnPreviewKeyDown;
        }

        public IDisposable RegisterHandler(Key key, Func<Key, bool> handler)
        {
            var registration = Tuple.Create(key, handler);
            lock (_lock)
            {
                _handlers.Add(registration);
            }

            return Disposable.Create(() =>
            {
                lock (_lock)
                {
                    _handlers.Remove(registration);
                }
            });
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            List<Func<Key, bool>> handlers;
            lock (_lock)
            {
                handlers = _handlers.Where(h => h.Item1 == e.Key).Select(h => h.Item2).Reverse().ToList();
            }

            foreach (var handler in handlers)
            {
                if (handler(e.Key))
                {
                    e.Handled = true;
                    return;
                }
            }
        }
    }
}
