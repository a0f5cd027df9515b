/*
 * Modules view model exposing an ActivationProcessed event carrying Caliburn.Micro activation
 * details.
 */
using System;
using Caliburn.Micro;

namespace ObriNo.UI.Shell
{
    public interface IModulesViewModel
    {
        event EventHandler<ActivationProcessedEventArgs> ActivationProcessed;
    }
}
