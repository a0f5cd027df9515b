/*
 * Keeps a global factory delegate, and Current calls it on each read; until
 * SetCurrentServiceLocator runs, Current returns null.
 */
using System;

namespace ObriNo.Core.Infrastructure
{
    public static class ServiceLocator
    {
        public static void SetCurrentServiceLocator(Func<IServiceLocator> func)
        {
            _func = func;
        }

        public static IServiceLocator Current
        {
            get { return _func(); }
        }

        static Func<IServiceLocator> _func = () => null;
    }
}
