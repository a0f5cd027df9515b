using System;

namespace ObriNo.Core.Extensions
{
    /// <summary>
    ///     Extensions to IDisposable
    /// </summary>
    public static class IDisposableExtensions
    {
        
        /// <summary>
        ///     Provides a safe way to dispose of IDisposable
        /// </summary>
        /// <param name="disposable"></param>
        public static void SafeDispose(this IDisposable disposable)
        {
            if (disposable != null)
            {
                try
                {
                    // Any exception from Dispose is swallowed, and a null reference does nothing.
                    disposable.Dispose();
                }
                catch (Exception)
                {
                }
            }
        }
        
    }
}
