/*
 * Caliburn.Micro screen for one event that is also disposable, with settable id and name, a
 * closeable flag and a current-event flag.
 */
using ObriNo.Core;
using Caliburn.Micro;
using System;

namespace ObriNo.UI.Modules.Events.EventTypes
{
    public interface IEventViewModel : IScreen, IDisposable
    {
        int EventId { get; set; }
        string EventName { get; set; }

        bool IsCloseable { get; }

        bool IsCurrentEvent { get; set; }
    }
}
