/*
 * Upload flyout contract taking event identifiers and details, publish and website listing flags,
 * and a nullable last web upload time.
 */
using System;
using System.Threading.Tasks;

namespace ObriNo.UI.Modules.Events
{
    public interface IUploadResultFlyoutViewModel : Infrastructure.IFlyoutBaseViewModel
    {
        Task Show(int eventId, DateTime eventDate, string eventName, string resultsEventCode, bool resultPublishEnabled, DateTime? eventInfoLastWebUpload, bool showInWebsiteEventList);
    }
}
