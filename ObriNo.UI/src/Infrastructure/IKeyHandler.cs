using System;
using System.Windows.Input;

namespace ObriNo.UI.Infrastructure
{
    /// <summary>
    /// Routes key presses to registered handlers.
    /// </summary>
    public interface IKeyHandler
    {
        /// <summary>
        /// Registers a handler for the specified key
        /// </summary>
        /// <param name="key">Key to associate</param>
        /// <param name="handler">Handler</param>
        /// <returns>IDisposable indicating when the key handling should be unregistered</returns>
        IDisposable RegisterHandler(Key key, Func<Key, bool> handler);
    }
}
