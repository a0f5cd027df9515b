/*
 * Import flyout contract taking a promoter, an external event id and date, file-import and
 * already-imported flags, an import time and an open-event callback.
 */
using System;
using System.Threading.Tasks;

namespace ObriNo.UI.Modules.Events.Flyouts
{
    public interface IImportEventFlyoutViewModel : Infrastructure.IFlyoutBaseViewModel
    {
        Task Show(int promoterId, string externalEventId, DateTime externalEventDate, bool importFromFile, bool hasBeenImported, DateTime importDateTime, Func<Task> openEvent);
    }
}
