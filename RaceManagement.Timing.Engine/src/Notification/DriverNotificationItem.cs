/*
 * Wraps a DriverNotification so that timing code can keep display state worked out once (state,
 * next due, overdue, in pit, elapsed time) next to it, while most other values are read straight
 * from the wrapped notification. Queued and complete status are not stored; they are worked out on
 * each read from the cancel flag and the display start and end times. The setter methods and
 * Cancel write into the wrapped notification itself, which AsNotification hands back.
 */
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Model;
using RaceManagement.Core.Model;
using System;

namespace RaceManagement.Timing.Engine.Notification
{
    public class DriverNotificationItem
    {
        public DriverNotificationItem(DriverNotification notification)
        {
            _notification = notification;
        }
        
        DriverNotification _notification;

        // The following properties could all be calculated from the underlying driver notification but should be only calculated once and stored.
        public DriverNotificationItemState State { get; set; }
        public TimeStamp NextDue { get; set; }
        public TimeStamp TimeToEol { get; set; }        
        public bool HasFinished { get; set; }
        public bool IsOverdue { get; set; }
        public bool InPit { get; set; }
        public TimeStamp SessionElapsedTime { get; set; }

        public int Id { get { return _notification.Id; } }
        public bool MustShow { get; set; }
        public int RaceCompetitorId
        {
            get
            {
                // Returns int.MinValue when the notification is not driver-specific or has no
                // competitor attached, so callers test for that value instead of null.
                return _notification is SpecificDriverNotification n ? (n.RaceCompetitor?.Id ?? int.MinValue) : int.MinValue;
            }
        }

        // Propogate these properties of the underlying notification through the item
        public DriverNotificationType NotificationType { get { return _notification.NotificationType; } }
        public bool IsCancelled { get { return _notification.IsCancelled.IsTrue(); } }
        public int Priority { get { return _notification.Priority; } }

        public bool IsQueued
        {
            get
            {
                // A cancelled notification is never queued, even if it has no start time.
                return !_notification.IsCancelled.IsTrue() && !_notification.DisplayStartTime.HasValue;
            }
        }
        public bool IsComplete
        {
            get
            {
                // Complete as soon as it is cancelled or has an end time, whether or not it ever
                // started.
                return _notification.IsCancelled.IsTrue() || _notification.DisplayEndTime.HasValue;
            }
        }
        public bool IsAutomatic
        {
            get
            {
                return _notification.IsAutomatic;
            }
        }
        public bool IsFlag { get { return _notification.NotificationType.IsFlag(); } }

        public DateTime RequestedTime { get { return _notification.RequestedTime; } }
        public DateTime? DisplayStartTime { get { return _notification.DisplayStartTime; } }
        public DateTime? DisplayEndTime { get { return _notification.DisplayEndTime; } }
        public string NotificationMessage { get { return _notification.NotificationMessage; } }
        public Tuple<string, string, string> DisplayNumber()
        {
            return _notification.DisplayNumber();
        }

        public DriverNotification AsNotification()
        {
            return _notification;
        }

        public void SetEndTime(DateTime time)
        {
            _notification.DisplayEndTime = time;
        }

        /// <summary>
        /// Passing null clears the start time, which makes a notification that is not cancelled
        /// count as queued again.
        /// </summary>
        public void SetStartTime(DateTime? time)
        {
            _notification.DisplayStartTime = time;
        }

        public void SetPassing(Passing passing, DateTime utcTime, int holdTime)
        {
            if (_notification is SpecificDriverNotification n)
            {
                // Uses the passing's own time in UTC when it has one, otherwise the supplied
                // utcTime.
                var passingTime = passing.Time.HasValue ? passing.Time.Value.ToUniversalTime() : utcTime;
                n.SeenPassing = passing;
                n.SeenTime = passingTime;
                // Display ends holdTime milliseconds after the passing: a passing at 12:00:00 with
                // holdTime 3000 ends at 12:00:03.
                n.DisplayEndTime = passingTime.Add(TimeSpan.FromMilliseconds(holdTime));
            }
        }

        public void Cancel(DateTime utcTime)
        {
            // Setting both flags makes IsCancelled and IsComplete true at once and IsQueued false.
            _notification.IsCancelled = true;
            _notification.DisplayEndTime = utcTime;
        }
    }
}
