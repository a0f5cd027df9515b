/*
 * Shows one service item of a kart: its remaining laps or hours and when it was last worked on.
 * The setters for interval type and remaining counts also refresh FormattedRemainingDuration.
 * Serviced hands the action to a callback set by the owner. ServiceItemComparer orders service log
 * entries by remaining value, smallest first, then by description.
 */
using System;
using System.Collections.Generic;
using ObriNo.Core.UI.Infrastructure;
using ObriNoService.Contracts.Dto.Maintenance;

namespace ObriNo.UI.Modules.Maintenance
{
    internal class ServiceItemComparer : IComparer<KartServiceItemLogInfo>
    {
        public int Compare(KartServiceItemLogInfo x, KartServiceItemLogInfo y)
        {
            // Hours entries compare by HoursRemaining and laps entries by LapsRemaining. Any other
            // type takes 999999, which sorts it after every entry with a smaller remaining value.
            var xVal =
                x.ServiceIntervalType == ServiceIntervalTypeInfo.Hours ? x.HoursRemaining :
                x.ServiceIntervalType == ServiceIntervalTypeInfo.Laps ? x.LapsRemaining :
                999999;

            var yVal =
                y.ServiceIntervalType == ServiceIntervalTypeInfo.Hours ? y.HoursRemaining :
                y.ServiceIntervalType == ServiceIntervalTypeInfo.Laps ? y.LapsRemaining :
                999999;

            if (xVal != yVal)
                return xVal < yVal ? -1 : 1;

            // Equal remaining values fall back to comparing Description text; a null Description
            // on x throws here.
            return x.Description.CompareTo(y.Description);
        }
    }

    public class KartServiceItemViewModel : NotifyObject
    {
        private bool _canServiced;
        private double _hoursRemaining;
        private int _lapsRemaining;
        private DateTime? _lastWork;
        private ServiceIntervalTypeInfo _serviceIntervalType;

        public int ServiceItemId { get; set; }

        public string Description { get; set; }

        public DateTime? LastWork
        {
            get { return _lastWork; }
            set
            {
                Set(ref _lastWork, value);
                NotifyOfPropertyChange("FormattedLastWork");
            }
        }

        public ServiceIntervalTypeInfo ServiceIntervalType
        {
            get { return _serviceIntervalType; }
            set
            {
                Set(ref _serviceIntervalType, value);
                NotifyOfPropertyChange("FormattedRemainingDuration");
            }
        }

        public int LapsRemaining
        {
            get { return _lapsRemaining; }
            set
            {
                Set(ref _lapsRemaining, value);
                NotifyOfPropertyChange("FormattedRemainingDuration");
            }
        }

        public double HoursRemaining
        {
            get { return _hoursRemaining; }
            set
            {
                Set(ref _hoursRemaining, value);
                NotifyOfPropertyChange("FormattedRemainingDuration");
            }
        }

        /// <summary>
        /// Converts the stored time to local time and uses the short date and time pattern; with no
        /// value it shows "No history".
        /// </summary>
        public string FormattedLastWork => LastWork?.ToLocalTime().ToString("g") ?? "No history";
        
        public string FormattedRemainingDuration
        {
            get
            {
                switch (ServiceIntervalType)
                {
                    case ServiceIntervalTypeInfo.Laps:
                        return $"{LapsRemaining} laps left";

                    case ServiceIntervalTypeInfo.Hours:
                        // Rounds to one decimal with midpoints away from zero, so 2.25 shows as
                        // "2.3 hours left". Interval types other than Laps and Hours give an empty
                        // string.
                        return $"{Math.Round(HoursRemaining, 1, MidpointRounding.AwayFromZero)} hours left";
                    
                    default:
                        return string.Empty;
                }
            }
        }
        
        /// <summary>
        /// Set by the owner; Serviced does nothing while it is null.
        /// </summary>
        public Action ServicedCallback { get; set; }

        public bool CanServiced
        {
            get { return _canServiced; }
            set { Set(ref _canServiced, value); }
        }

        public void Serviced()
        {
            ServicedCallback?.Invoke();
        }
    }
}
