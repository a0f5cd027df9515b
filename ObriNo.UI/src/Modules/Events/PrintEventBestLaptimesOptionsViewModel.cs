/*
 * Supplies the options shown before printing an event's best lap times. Initialize sets the
 * defaults from whether the event is owner-driver, and IsValid accepts any values.
 */
using System;
using System.Threading.Tasks;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.CommonViews.Flyouts;
using ObriNoService.Client;

namespace ObriNo.UI.Modules.Events
{
    public class PrintEventBestLaptimesOptionsViewModel : NotifyObject, IPrintOptions
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private readonly int _eventId;
        private readonly bool _isOwnerDriver;
        private readonly int _maxCompetitors;
        private bool _restrictToOfficialSessionsOnly;
        private int _maxToPrintPerClass;

        public PrintEventBestLaptimesOptionsViewModel(ITimingServiceClient timingServiceClient, int eventId, bool isOwnerDriver)
        {
            _timingServiceClient = timingServiceClient;
            _eventId = eventId;
            _isOwnerDriver = isOwnerDriver;
            // Limit per class used when the event is not owner-driver.
            _maxCompetitors = 50;
        }

        public bool RestrictToOfficialSessionsOnly
        {
            get { return _restrictToOfficialSessionsOnly; }
            set { Set(ref _restrictToOfficialSessionsOnly, value); }
        }

        public int MaxToPrintPerClass
        {
            get { return _maxToPrintPerClass; }
            set { Set(ref _maxToPrintPerClass, value); }
        }

        public Task Initialize()
        {
            try
            {
                // Owner-driver events default to official sessions only and one competitor per
                // class; others default to no session restriction and 50 per class. Initialize
                // completes at once, as the returned task is already finished.
                RestrictToOfficialSessionsOnly = _isOwnerDriver;
                MaxToPrintPerClass = _isOwnerDriver ? 1 : _maxCompetitors;
            }
            catch(Exception)
            {
            }

            return Task.FromResult(true);
        }

        public bool IsValid { get { return true; } }
    }
}
