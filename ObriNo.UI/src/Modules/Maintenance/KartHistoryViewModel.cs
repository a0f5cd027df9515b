/*
 * Holds one kart service history entry for display: when the work happened, what was done, who did
 * it, and the lap or hour count at that change. TimeOrHoursAtChange uses ServiceIntervalType to
 * choose which count to show, and adds a unit suffix.
 */
using System;
using ObriNo.Core.UI.Infrastructure;
using ObriNoService.Contracts.Dto.Maintenance;

namespace ObriNo.UI.Modules.Maintenance
{
    public class KartHistoryViewModel : NotifyObject
    {
        private string _changedBy;
        private string _description;
        private DateTime _serviceTime;
        private int? _lapsAtLastChange;
        private int? _hoursRunAtLastChange;

        public DateTime ServiceTime
        {
            get { return _serviceTime; }
            set { Set(ref _serviceTime, value); }
        }

        public string Description
        {
            get { return _description; }
            set { Set(ref _description, value); }
        }

        public string ChangedBy
        {
            get { return _changedBy; }
            set { Set(ref _changedBy, value); }
        }

        /// <summary>
        /// This property, like the two count setters, raises no notification for
        /// TimeOrHoursAtChange, so set it before that text is read.
        /// </summary>
        public ServiceIntervalTypeInfo? ServiceIntervalType { get; set; }

        /// <summary>
        /// Returns an empty string when no interval type is set, when the count for that type is
        /// null, or for any other type. For example, Laps with LapsAtLastChange 120 gives "120L",
        /// and Hours with 35 gives "35H".
        /// </summary>
        public string TimeOrHoursAtChange
        {
            get
            {
                if (!ServiceIntervalType.HasValue)
                    return "";

                if (ServiceIntervalType.Value == ServiceIntervalTypeInfo.Laps)
                {
                    if (!LapsAtLastChange.HasValue)
                        return "";

                    return string.Format("{0}L", LapsAtLastChange);
                }

                if (ServiceIntervalType.Value == ServiceIntervalTypeInfo.Hours)
                {
                    if (!HoursAtLastChange.HasValue)
                        return "";

                    return string.Format("{0}H", HoursAtLastChange);
                }

                return "";
            }
        }

        public int? LapsAtLastChange
        {
            get { return _lapsAtLastChange; }
            set { Set(ref _lapsAtLastChange, value); }
        }

        public int? HoursAtLastChange
        {
            get { return _hoursRunAtLastChange; }
            set { Set(ref _hoursRunAtLastChange, value); }
        }
    }
}
