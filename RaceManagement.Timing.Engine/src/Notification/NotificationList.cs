/*
 * Tracks a session's driver notifications in two ordered lists: items still waiting or on screen,
 * and items that are finished or cancelled. It decides which one or two items are shown. Every
 * public entry point takes the lock, mutates the affected items, tags them with Modification flags
 * and hands them to UpdateNotifications. UpdateNotifications runs Recalculate on copies of both
 * lists and then swaps those copies in. Recalculate orders items through ShouldInsert, activates
 * the front one or two items, queues the rest and ends complete items. Race time and the latest
 * result are stored by their handlers and feed every later due-time calculation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Model;
using RaceManagement.Core.Model;

namespace RaceManagement.Timing.Engine.Notification
{
    public class NotificationList
    {
        private readonly ISystemTime _systemTime;
        /// <summary>
        /// Returns the hold time in seconds and is invoked on every use, so a changed value takes
        /// effect on the next evaluation.
        /// </summary>
        private readonly Func<int> _holdTime;
        private readonly ILogger _logger;

        /// <summary>
        /// Builds a new list on each read, with display items first and complete items after them.
        /// It does not take the lock itself, and AddNotification reads it while already holding the
        /// lock.
        /// </summary>
        public IReadOnlyCollection<DriverNotificationItem> AllNotifications => _displayItems.Concat(_completeItems).ToList();
        /// <summary>
        /// Guards both lists, the stored race time and the stored result. Every public method
        /// except AllNotifications enters it before touching them.
        /// </summary>
        private readonly object _notificationsLock = new object();
        /// <summary>
        /// Order is meaningful: after Recalculate, index 0 is active, index 1 is active only when
        /// it has the same type as index 0, and every later item is queued.
        /// </summary>
        public readonly List<DriverNotificationItem> _displayItems = new List<DriverNotificationItem>();
        /// <summary>
        /// Finished or cancelled items, inserted newest request first. Ties on the request time are
        /// broken by the higher Id.
        /// </summary>
        private readonly List<DriverNotificationItem> _completeItems = new List<DriverNotificationItem>();
        /// <summary>
        /// Last race time passed to OnRaceTimeChanged. It is used to derive time to end of lap and
        /// the overdue state, and stays at its default until the first call.
        /// </summary>
        private TimeStamp _currentRaceTime;

        /// <summary>
        /// Shortest time a notification must be on screen before a passing may clear it.
        /// </summary>
        private static readonly TimeSpan MinDisplayTime = 3.Seconds();
        /// <summary>
        /// Same three seconds as a TimeStamp, for comparisons against TimeToEol values.
        /// </summary>
        private static readonly TimeStamp MinDisplayTimeStamp = TimeStamp.FromSeconds(3);
        /// <summary>
        /// Ten seconds before the end of a lap; falling below it raises the TimeToEol modification.
        /// </summary>
        private static readonly TimeStamp TimeToEolThreshold = TimeStamp.FromSeconds(10);
        /// <summary>
        /// Never null: OnCurrentResultChanged replaces a missing result with an empty list.
        /// </summary>
        private IList<CompetitorInfo> _latestResult = new List<CompetitorInfo>();

        public NotificationList(ISystemTime systemTime, Func<int> holdTime, ILogger logger)
        {
            _systemTime = systemTime;
            _holdTime = holdTime;
            _logger = logger;
        }

        /// <summary>
        /// Empties both lists but keeps the stored race time and result, so later due-time
        /// calculations still use them.
        /// </summary>
        public void Clear()
        {
            lock (_notificationsLock)
            {
                _displayItems.Clear();
                _completeItems.Clear();
            }
        }

        /// <summary>
        /// Rebuilds state from stored notifications. General notifications and any with an end time
        /// are appended straight to the complete list in input order. Everything else is passed
        /// through UpdateNotifications as new items, so Recalculate orders and activates them.
        /// Due-time fields come from whatever result and race time are stored at that moment.
        /// </summary>
        public (List<DriverNotification> notifications, DriverNotificationItem activeNotification, DriverNotificationItem activeHold) InitializeForSession(IEnumerable<DriverNotification> items)
        {
            lock (_notificationsLock)
            {
                _completeItems.Clear();
                _displayItems.Clear();
                var notCompleted = new List<DriverNotification>();
                foreach (var notification in items)
                {
                    if (notification is GeneralDriverNotification || notification.DisplayEndTime.HasValue)
                    {
                        _completeItems.Add(CreateDriverNotificationItem(notification).modified.Item);
                    }
                    else
                    {
                        notCompleted.Add(notification);
                    }
                }

                // None of these items is in either list yet, so Recalculate treats each one as new
                // and inserts it by ShouldInsert.
                return UpdateNotifications(notCompleted.Select(n => CreateDriverNotificationItem(n).modified).ToList());
            }
        }

        /// <summary>
        /// Acts only when the passing competitor's first display item is Active. Active items sit
        /// at the front of the display list, so any active item of this competitor is the one
        /// found. Pit-loop passings clear only pit-related types. Other passings clear the item
        /// once it has been shown for at least three seconds.
        /// </summary>
        public (bool updated, List<DriverNotification> notifications, DriverNotificationItem activeNotification, DriverNotificationItem activeHold) OnPassingReceived(Passing passing)
        {
            lock (_notificationsLock)
            {
                var modified = new List<ModifiedDriverNotificationItem>();
                var next = _displayItems.FirstOrDefault(n => n.RaceCompetitorId == passing.RaceCompetitorId);
                if (next == null || next.State != DriverNotificationItemState.Active)
                {
                    // Only logged for finish-loop passings against a queued item; the passing
                    // itself is ignored.
                    if (next != null && passing.Loop.IsFinish)
                    {
                        _logger.Info($"**** Passing for queued notification rt: {_currentRaceTime}  s:{next.State} #:{next.DisplayNumber()?.Item1} rc:{next.RaceCompetitorId} rq:{next.RequestedTime:HH:mm:ss.fff} nd:{next.NextDue} pts: {passing.PrimaryTimestamp.Item1} pt: {passing.Time:HH:mm:ss.fff} ****");
                    }

                    return (false, new List<DriverNotification>(), null, null);
                }
                if (passing.Loop.IsPit)
                {
                    if (RequiresPit(next.NotificationType))
                    {
                        // An end time of now makes IsComplete true in Recalculate, which moves the
                        // item to the complete list and promotes the next one.
                        next.SetEndTime(DateTime.UtcNow);
                        modified.Add(new ModifiedDriverNotificationItem(next, Modification.EndTime));
                        _logger.Info($"rt: {_currentRaceTime} Cleared [in pit] {next.NotificationType} s:{next.State} #:{next.DisplayNumber()?.Item1} rc:{next.RaceCompetitorId} rq:{next.RequestedTime:HH:mm:ss.fff} ds:{next.DisplayStartTime:HH:mm:ss.fff} de: {next.DisplayEndTime:HH:mm:ss.fff} nd:{next.NextDue} cx: {next.IsCancelled} od: {next.IsOverdue} " +
                                     $"pts: {passing.PrimaryTimestamp.Item1} pt: {passing.Time:HH:mm:ss.fff}");
                    }
                    else
                    {
                        // A pit passing leaves non-pit notification types untouched and reports no
                        // update.
                        return (false, new List<DriverNotification>(), null, null);
                    }
                }
                else
                {
                    // Example: display started at 12:00:00.000 and the passing came at
                    // 12:00:02.500 (converted to UTC). That is 2.5 s, under three seconds, so the
                    // passing is ignored. If either time is missing the check is skipped.
                    if (next.DisplayStartTime.HasValue && passing.Time.HasValue && passing.Time.Value.ToUniversalTime() - next.DisplayStartTime.Value < MinDisplayTime)
                    {
                        _logger.Info($"rt: {_currentRaceTime} Skipping passing for {next.NotificationType} s:{next.State} #:{next.DisplayNumber()?.Item1} rc:{next.RaceCompetitorId} rq:{next.RequestedTime:HH:mm:ss.fff} ds:{next.DisplayStartTime:HH:mm:ss.fff} de: {next.DisplayEndTime:HH:mm:ss.fff} nd:{next.NextDue} cx: {next.IsCancelled} od: {next.IsOverdue} - notification shown for {(passing.Time.Value.ToUniversalTime() - next.DisplayStartTime.Value):c}");
                        return (false, new List<DriverNotification>(), null, null);
                    }

                    // Whether the item completes on this pass depends on the end time SetPassing
                    // records, because IsComplete compares it with the current system time.
                    next.SetPassing(passing, _systemTime.UtcTime, _holdTime());
                    _logger.Info($"rt: {_currentRaceTime} Cleared {next.NotificationType} s:{next.State} #:{next.DisplayNumber()?.Item1} rc:{next.RaceCompetitorId} rq:{next.RequestedTime:HH:mm:ss.fff} ds:{next.DisplayStartTime:HH:mm:ss.fff} de: {next.DisplayEndTime:HH:mm:ss.fff} nd:{next.NextDue} cx: {next.IsCancelled} od: {next.IsOverdue} " +
                                 $"pts: {passing.PrimaryTimestamp.Item1} pt: {passing.Time:HH:mm:ss.fff}");
                    modified.Add(new ModifiedDriverNotificationItem(next, Modification.EndTime));
                }

                var (notifications, activeNotification, activeHold) = UpdateNotifications(modified);
                return (true, notifications, activeNotification, activeHold);
            }
        }

        /// <summary>
        /// Stores the race time and recomputes due fields for every display item. Items whose end
        /// time has already passed are forced into the modification list with the Complete flag,
        /// even if none of their due data changed. Reports no update when nothing qualifies.
        /// </summary>
        public (bool updated, List<DriverNotification> notifications, DriverNotificationItem activeNotification, DriverNotificationItem activeHold) OnRaceTimeChanged(TimeStamp raceTime)
        {
            lock (_notificationsLock)
            {
                _currentRaceTime = raceTime;

                // UpdateNextDueTime writes new values onto each item even when the item is later
                // filtered out, so stored TimeToEol and NextDue stay current for ShouldInsert.
                var modified = _displayItems.Select(
                        i =>
                        {
                            var (further, modifiedItem) = UpdateNextDueTime(i, _latestResult, _currentRaceTime);
                            // Strictly earlier than now. Completion itself is still decided in
                            // Recalculate by IsComplete, which also accepts an end time equal to
                            // now.
                            if (i.DisplayEndTime.HasValue && i.DisplayEndTime.Value <_systemTime.UtcTime)
                            {
                                further = true;
                                var mod = modifiedItem.Modification | Modification.Complete;
                                modifiedItem = new ModifiedDriverNotificationItem(i, mod);
                            }

                            return (further, modifiedItem);
                        }).Where(i => i.further).Select(i => i.modifiedItem)
                    .ToList();
                
                if (modified.Count > 0)
                {
                    _logger.Info($"RaceTimeChanged rt:{_currentRaceTime} [{string.Join(",", modified.Select(x => $"{x.Item.NotificationType} #:{x.Item.DisplayNumber()?.Item1} - {x.Modification}"))}]");
                    var (notifications, activeNotification, activeHold) = UpdateNotifications(modified);
                    return (true, notifications, activeNotification, activeHold);
                }

                return (false, new List<DriverNotification>(), null, null);

            }
        }


        /// <summary>
        /// A null Result becomes an empty list. Every competitor lookup then fails, which sets
        /// NextDue to zero and clears the overdue, finished and in-pit states. Unlike
        /// OnRaceTimeChanged, expired end times are not forced through here.
        /// </summary>
        public (bool updated, List<DriverNotification> notifications, DriverNotificationItem activeNotification, DriverNotificationItem activeHold) OnCurrentResultChanged(CurrentResult result)
        {
            lock (_notificationsLock)
            {
                _latestResult = result.Result ?? new List<CompetitorInfo>();
                // Only items whose due data actually changed are passed to Recalculate.
                var modified = _displayItems.Select(i => UpdateNextDueTime(i, _latestResult, _currentRaceTime)).Where(i => i.updated).Select(i => i.modified).ToList();
                if (modified.Count > 0)
                {
                    var (notifications, activeNotification, activeHold) = UpdateNotifications(modified);
                    return (true, notifications, activeNotification, activeHold);
                }

                return (false, new List<DriverNotification>(), null, null);
            }
        }

        /// <summary>
        /// Searches both lists, so an item that is already complete can also be cancelled.
        /// Recalculate then gives it the Cancelled state. An unknown id reports no update.
        /// </summary>
        public (bool updated, List<DriverNotification> notifications, DriverNotificationItem activeNotification, DriverNotificationItem activeHold) CancelNotification(int notificationId)
        {
            lock (_notificationsLock)
            {
                var modified = new List<ModifiedDriverNotificationItem>();
                var item = _displayItems.Concat(_completeItems).FirstOrDefault(x => x.Id == notificationId);
                if (item != null)
                {
                    item.Cancel(_systemTime.UtcTime);
                    modified.Add(new ModifiedDriverNotificationItem(item, Modification.Cancelled));
                }
                
                if (modified.Count > 0)
                {
                    var (notifications, activeNotification, activeHold) = UpdateNotifications(modified);
                    return (true, notifications, activeNotification, activeHold);
                }
                return (false, new List<DriverNotification>(), null, null);
            }
        }

        /// <summary>
        /// With an id, only a matching display item is cleared. Without one, the first active item
        /// is cleared, which is index 0 because active items lead the list. Setting the end time to
        /// now lets IsComplete (end time not after now) finish it on this same pass.
        /// </summary>
        public (bool updated, List<DriverNotification> notifications, DriverNotificationItem activeNotification, DriverNotificationItem activeHold) ClearNotification(DriverNotificationType type, int? notificationId)
        {
            lock (_notificationsLock)
            {
                var modified = new List<ModifiedDriverNotificationItem>();
                var active = notificationId.HasValue
                    ? _displayItems.FirstOrDefault(n => n.Id == notificationId)
                    : _displayItems.Where(n => n.State == DriverNotificationItemState.Active).FirstOrDefault();

                if (active != null)
                {
                    active.SetEndTime(_systemTime.UtcTime);
                    modified.Add(new ModifiedDriverNotificationItem(active, Modification.EndTime));
                }
                

                if (modified.Count > 0)
                {
                    var (notifications, activeNotification, activeHold) = UpdateNotifications(modified);
                    return (true, notifications, activeNotification, activeHold);
                }
                return (false, new List<DriverNotification>(), null, null);
            }
        }

        /// <summary>
        /// Flags go through a dismissal check first: a new flag can be rejected outright, or it
        /// cancels existing flags that rank no earlier. The new item is then added. It may also
        /// preempt what is on screen, according to ShowNotificationImmediately.
        /// </summary>
        public (bool updated, List<DriverNotification> notifications, DriverNotificationItem activeNotification, DriverNotificationItem activeHold) AddNotification(DriverNotification notification, bool lastLapOverridesWarnings, bool chequeredFlagOverridesWarnings)
        {
            lock (_notificationsLock)
            {
                var modified = new List<ModifiedDriverNotificationItem>();
                var nt = notification.NotificationType;
                if (nt.IsFlag())
                {
                    // Handle flag dismiss
                    var currentFlag = _displayItems.Where(n => !n.IsComplete && n.NotificationType == nt);
                    // Same-type flags in the display list plus every incomplete flag in either
                    // list, so a same-type flag can appear twice.
                    var flags = currentFlag.Concat(AllNotifications.Where(n => n.IsFlag && !n.IsComplete)).ToList();
                    if (flags.Any())
                    {
                        // A flag of the same type already on screen makes the new one a no-op.
                        if (currentFlag.Any(x => x.State == DriverNotificationItemState.Active))
                        {
                            return (false, new List<DriverNotification>(), null, null);
                        }

                        // Chequered flag and last lap may be re-raised while a same-type item is
                        // queued; other flags are refused in that case.
                        if (nt != DriverNotificationType.ChequeredFlag && nt != DriverNotificationType.LastLap)
                        {
                            if (currentFlag.Any(x => x.State == DriverNotificationItemState.Queued))
                            {
                                return (false, new List<DriverNotification>(), null, null);
                            }
                        }
                        
                        // Lower priority numbers rank earlier (see ShouldInsert). Example: an
                        // existing flag at priority 2 and a new one at 5 gives 2 >= 5 false,
                        // nothing is cancelled, and the new flag is rejected. A new flag at 1
                        // cancels the existing one and proceeds.
                        var allLower = true;
                        foreach (var flag in flags)
                        {
                            if (flag.Priority >= notification.Priority)
                            {
                                flag.Cancel(_systemTime.UtcTime);
                                modified.Add(new ModifiedDriverNotificationItem(flag, Modification.Cancelled));
                                allLower = false;
                            }
                        }

                        if (allLower)
                        {
                            return (false, new List<DriverNotification>(), null, null);
                        }
                    }
                }

                // Not yet in either list, so Recalculate will insert it by ShouldInsert. Its flags
                // come from the due-time calculation and may be None.
                var newItem = CreateDriverNotificationItem(notification).modified;
                modified.Add(newItem);

                // Handles an item displaced by a preempting notification. A flag gets an end time
                // of now and completes. A non-flag without an end time loses its start time,
                // returning to the queue so its three-second display clock restarts when shown
                // again. An item that already has an end time is left unchanged.
                void ProcessModified(DriverNotificationItem dn)
                {
                    var modification = Modification.None;
                    if (dn.NotificationType.IsFlag())
                    {
                        dn.SetEndTime(_systemTime.UtcTime);
                        modification = Modification.EndTime;
                    }
                    else if (!dn.DisplayEndTime.HasValue)
                    {
                        dn.SetStartTime(null);
                        modification = Modification.StartTime;
                    }

                    if (modification != Modification.None)
                    {
                        modified.Add(new ModifiedDriverNotificationItem(dn, modification));
                    }
                }
                var displayed = _displayItems.Where(n => n.State == DriverNotificationItemState.Active).ToList();
                var active = displayed.FirstOrDefault();
                // None when nothing is active, which only matters for the chequered flag and
                // interval cases in ShowNotificationImmediately.
                var currentNotificationType = active?.NotificationType ?? DriverNotificationType.None;

                // Both active slots are displaced and the new item gets a start time of now. It
                // stays active only if Recalculate's ordering places it first, or second behind an
                // item of the same type. Otherwise SetQueued clears that start time again.
                if (ShowNotificationImmediately(newItem.Item, currentNotificationType, lastLapOverridesWarnings, chequeredFlagOverridesWarnings))
                {
                    if (active != null)
                    {
                        ProcessModified(active);
                    }

                    if (displayed.Count > 1)
                    {
                        var second = displayed[1];
                        ProcessModified(second);
                    }
                    newItem.Item.SetStartTime(_systemTime.UtcTime);
                }

                var (notifications, activeNotification, activeHold) = UpdateNotifications(modified);
                return (true, notifications, activeNotification, activeHold);
            }
        }

        /// <summary>
        /// Wraps the notification and fills its due-time fields from the stored result and race
        /// time. Callers use only the modified part of the result.
        /// </summary>
        private (bool updated, ModifiedDriverNotificationItem modified) CreateDriverNotificationItem(DriverNotification dn)
        {
            var item = new DriverNotificationItem(dn);
            return UpdateNextDueTime(item, _latestResult, _currentRaceTime);
        }

        /// <summary>
        /// Must run under the lock; every caller holds it. Recalculate receives copies of the
        /// lists, but the items themselves are shared and mutated in place. That is why the
        /// before-state is captured as value tuples first. The returned pair is the first and
        /// second active items, or null where missing.
        /// </summary>
        private (List<DriverNotification> notifications, DriverNotificationItem activeNotification, DriverNotificationItem activeHold) UpdateNotifications(IEnumerable<ModifiedDriverNotificationItem> modifiedItems)
        {
            var snapshot = _displayItems.Concat(_completeItems).Select(n => (n.NotificationType, n.RaceCompetitorId, n.DisplayNumber()?.Item1, n.DisplayStartTime, n.DisplayEndTime, n.NextDue, n.State, n.RequestedTime, n.IsCancelled, n.IsOverdue)).ToList();
            var (displayItems, completeItems, notifications) = Recalculate(modifiedItems, _displayItems.ToList(), _completeItems.ToList(), _currentRaceTime);
            if (notifications.Any())
            {
                var update = displayItems.Concat(completeItems).Select(n => (n.NotificationType, n.RaceCompetitorId, n.DisplayNumber()?.Item1, n.DisplayStartTime, n.DisplayEndTime, n.NextDue, n.State, n.RequestedTime, n.IsCancelled, n.IsOverdue)).ToList();
                // Tuples compare field by field in order, so the state is logged only when a
                // visible field of some item actually changed.
                if (!snapshot.SequenceEqual(update))
                {
                    DumpState(snapshot, update);
                }
                
            }
            _displayItems.Clear();
            _completeItems.Clear();
            _displayItems.AddRange(displayItems);
            _completeItems.AddRange(completeItems);
            var active = displayItems.Where(x => x.State == DriverNotificationItemState.Active).ToList();
            return (notifications, active.FirstOrDefault(), active.Skip(1).FirstOrDefault());
        }

        /// <summary>
        /// Writes the post-change state before the pre-change state in one log line.
        /// </summary>
        private void DumpState(List<(DriverNotificationType NotificationType, int RaceCompetitorId, string Number, DateTime? DisplayStartTime, DateTime? DisplayEndTime, TimeStamp NextDue, DriverNotificationItemState State, DateTime RequestedTime, bool IsCancelled, bool IsOverdue)> preSnapshot, List<(DriverNotificationType NotificationType, int RaceCompetitorId, string Number, DateTime? DisplayStartTime, DateTime? DisplayEndTime, TimeStamp NextDue, DriverNotificationItemState State, DateTime RequestedTime, bool IsCancelled, bool IsOverdue)> postSnapshot)
        {
            var pre = string.Join(",", preSnapshot.Select(x => $"{x.NotificationType} #:{x.Number} s:{x.State} rc:{x.RaceCompetitorId} rq:{x.RequestedTime:HH:mm:ss.fff} ds:{x.DisplayStartTime:HH:mm:ss.fff} de: {x.DisplayEndTime:HH:mm:ss.fff} nd:{x.NextDue} cx: {x.IsCancelled} od:{x.IsOverdue}"));
            var post = string.Join(",", postSnapshot.Select(x => $"{x.NotificationType} #:{x.Number} s:{x.State} rc:{x.RaceCompetitorId} rq:{x.RequestedTime:HH:mm:ss.fff} ds:{x.DisplayStartTime:HH:mm:ss.fff} de: {x.DisplayEndTime:HH:mm:ss.fff} nd:{x.NextDue} cx: {x.IsCancelled} od:{x.IsOverdue}"));
            _logger.Info($"rt: {_currentRaceTime} post: [{post}]  pre: [{pre}]");

        }

        /// <summary>
        /// Pairs an item with the flags describing what changed. Recalculate reads only Overdue,
        /// InPit and TimeToEol; the other flags appear only in logs.
        /// </summary>
        public struct ModifiedDriverNotificationItem
        {
            public ModifiedDriverNotificationItem(DriverNotificationItem item, Modification modification)
            {
                Item = item;
                Modification = modification;
            }

            public DriverNotificationItem Item { get; }
            public Modification Modification { get; }
        }

        /// <summary>
        /// Values start at bit 1, and None is zero, so combined changes are built with bitwise or
        /// and tested with HasFlag.
        /// </summary>
        [Flags]
        public enum Modification
        {
            None = 0,
            New = 1 << 1,
            Overdue = 1 << 2,
            NextDue = 1 << 3,
            Finished = 1 << 4,
            EndTime = 1 << 5,
            StartTime = 1 << 6,
            Complete = 1 << 7,
            Cancelled = 1 << 8,
            TimeToEol = 1 << 9,
            InPit = 1 << 10,
        }

        /// <summary>
        /// Decides whether a new notification preempts the current display. A chequered flag does
        /// so when entered manually, when the setting allows it, or when last lap is showing. Last
        /// lap does so when manual or allowed by its setting. Any other flag always preempts, and
        /// an interval preempts only another interval. Everything else waits for normal ordering.
        /// </summary>
        private static bool ShowNotificationImmediately(DriverNotificationItem notification, DriverNotificationType currentNotificationType, bool lastLapOverridesWarnings, bool chequeredFlagOverridesWarnings)
        {
            switch (notification.NotificationType)
            {
                case DriverNotificationType.ChequeredFlag:
                    return !notification.IsAutomatic || chequeredFlagOverridesWarnings || currentNotificationType == DriverNotificationType.LastLap;
                case DriverNotificationType.LastLap:
                    return !notification.IsAutomatic || lastLapOverridesWarnings;
                default:
                    return notification.NotificationType.IsFlag() || (notification.NotificationType == DriverNotificationType.Interval && currentNotificationType == DriverNotificationType.Interval);

            }
        }

        /// <summary>
        /// Recomputes an item's due data from the competitor's result row and writes it onto the
        /// item. Each change raises a Modification flag. SessionElapsedTime and TimeToEol are
        /// written every time. SessionElapsedTime never raises a flag, and TimeToEol does so only
        /// when it falls across the ten-second threshold.
        /// </summary>
        private static (bool updated, ModifiedDriverNotificationItem modified) UpdateNextDueTime(DriverNotificationItem item, IList<CompetitorInfo> latestResult, TimeStamp currentRaceTime)
        {
            var updated = false;
            // The first row of the result serves as the reference for the lap-count overdue test.
            var result = latestResult?.FirstOrDefault();
            var r = latestResult?.FirstOrDefault(r => r.RaceCompetitorId == item.RaceCompetitorId);
            var numberOfLaps = r?.NumberOfLaps;
            var nextDue = CalculateNextDueTime(r);
            // Example: elapsed 100 s plus an estimated lap of 60 s gives a NextDue of 160 s. At
            // race time 152 s the time to end of lap is 8 s. With no due time it is zero.
            var timeToEol = nextDue > TimeStamp.Zero ? nextDue - currentRaceTime : TimeStamp.Zero;
            var hasFinished = r?.TakenChequeredFlag ?? false;
            var inPit = r?.InPit ?? false;
            var isOverdue = false;
            // Finished competitors and competitors missing from the result are never overdue.
            if (!hasFinished && (r != null))
            {
                // Overdue once the race time has passed the competitor's own threshold, when both
                // values are positive.
                if (currentRaceTime > TimeStamp.Zero && r.OverdueThreshold > TimeStamp.Zero && r.OverdueThreshold < currentRaceTime)
                {
                    isOverdue = true;
                }
                else if (result != null)
                {
                    // Example: the first row has 3 laps and this competitor has 0, so the
                    // competitor counts as overdue.
                    if (r.NumberOfLaps == 0 && result.NumberOfLaps > 1)
                    {
                        isOverdue = true;
                    }
                }
            }

            Modification modification = Modification.None;
            item.SessionElapsedTime = r?.SessionElapsedTime ?? TimeStamp.Zero;
            if (item.NextDue != nextDue)
            {
                item.NextDue = nextDue;
                modification |= Modification.NextDue;
                updated = true;
            }

            // Fires only on the crossing: a previous 12 s falling to 9 s raises the flag, while 8
            // s falling to 7 s does not.
            if (item.TimeToEol > TimeToEolThreshold && timeToEol <= TimeToEolThreshold)
            {
                modification |= Modification.TimeToEol;
                updated = true;
            }
            item.TimeToEol = timeToEol;
            if (item.HasFinished != hasFinished)
            {
                item.HasFinished = hasFinished;
                modification |= Modification.Finished;
                updated = true;
            }

            if (item.IsOverdue != isOverdue)
            {
                item.IsOverdue = isOverdue;
                modification |= Modification.Overdue;
                updated = true;
            }
            if (item.InPit != inPit)
            {
                item.InPit = inPit;
                modification |= Modification.InPit;
                updated = true;
            }
            return (updated, new ModifiedDriverNotificationItem(item, modification));
        }

        /// <summary>
        /// Zero means no due time, and every caller tests for a value above zero. It is returned
        /// when the competitor has no row or no completed laps.
        /// </summary>
        private static TimeStamp CalculateNextDueTime(CompetitorInfo latestResult)
        {
            if (latestResult == null || latestResult.NumberOfLaps <= 0)
            {
                return TimeStamp.Zero;
            }

            return latestResult.SessionElapsedTime + latestResult.EstimatedLaptime;
        }

        /// <summary>
        /// Applies each modification to working copies of the two lists and returns them along with
        /// every notification whose state changed. The caller swaps these lists in afterwards. The
        /// currentRaceTime parameter is not read.
        /// </summary>
        protected (List<DriverNotificationItem> displayItems, List<DriverNotificationItem> completeItems, List<DriverNotification> modified) Recalculate(IEnumerable<ModifiedDriverNotificationItem> modified, List<DriverNotificationItem> displayItems, List<DriverNotificationItem> completeItems, TimeStamp currentRaceTime)
        {
            // Seeds the reported set with every modified item, so these are returned even if
            // Recalculate changes nothing about them.
            var updated = new HashSet<DriverNotification>(modified.Select(x => x.Item.AsNotification()));
            
            // Moves the items chosen by FindNextItemsToShow to the front. The loop runs backwards
            // so the first choice ends at index 0 and the second at index 1. Example: choices [A,
            // B] put B at the front, then A in front of it, giving [A, B, ...].
            void ShowNextActiveItem()
            {
                // We've completed an item. Find any other items that can be shown.
                var nextItems = FindNextItemsToShow(displayItems, ShouldInsert).ToList();
                for (var i = nextItems.Count - 1; i >= 0; i--)
                {
                    var item = nextItems[i];
                    displayItems.Remove(item);
                    if (displayItems.Count == 0)
                    {
                        displayItems.Add(item);
                    }
                    else
                    {
                        displayItems.Insert(0, item);
                    }
                }
            }
            
            // A new item goes either to the complete list or into display order. An existing
            // display item may complete, be repositioned after an overdue or pit change, or
            // trigger reselection after a TimeToEol crossing. Items already in the complete list
            // are not touched here.
            foreach (var mod in modified)
            {
                var item = mod.Item;
                if (!displayItems.Contains(item) && !completeItems.Contains(item))
                {
                    if (IsComplete(item))
                    {
                        // Inserts before the first complete item requested earlier, so the newest
                        // request comes first. Example: [10:05, 10:01] plus 10:03 gives [10:05,
                        // 10:03, 10:01]. Equal display start times fall back to the higher Id
                        // first.
                        AddItem(item, completeItems, (toInsert, item, _) => item.DisplayStartTime == toInsert.DisplayStartTime ? item.Id < toInsert.Id : item.RequestedTime < toInsert.RequestedTime);
                        ShowNextActiveItem();
                    }
                    else
                    {
                        AddItem(item, displayItems, ShouldInsert);
                    }
                }
                else if (displayItems.Contains(item))
                {
                    if (IsComplete(item))
                    {
                        displayItems.Remove(item);
                        AddItem(item, completeItems, (toInsert, item, _) => item.RequestedTime == toInsert.RequestedTime ? item.Id < toInsert.Id : item.RequestedTime < toInsert.RequestedTime);
                        ShowNextActiveItem();
                        
                    }
                    else
                    {
                        var current = displayItems.IndexOf(item);
                        var mods = mod.Modification;
                        // An item that has become overdue or in pit drops to the end and the front
                        // is reselected. One that has recovered is reinserted by the usual
                        // ordering.
                        if (mods.HasFlag(Modification.Overdue) || mods.HasFlag(Modification.InPit))
                        {
                            displayItems.Remove(item);
                            if (item.IsOverdue || item.InPit)
                            {
                                displayItems.Add(item);
                                ShowNextActiveItem();
                            }
                            else
                            {
                                AddItem(item, displayItems, ShouldInsert);
                            }

                        }
                        else if (mods.HasFlag(Modification.TimeToEol))
                        {
                            // Crossing under ten seconds to end of lap reselects the front items
                            // without moving this one directly.
                            ShowNextActiveItem();
                        }

                    }
                }
                
                
            }

            // Final state pass: index 0 is always activated, and index 1 is activated only when
            // its type matches index 0. Later items that have an end time move to the complete
            // list, and the rest are queued. SetActive and SetQueued report a change only when
            // they alter the start time.
            for (var i = 0; i < displayItems.Count; i++)
            {
                var item = displayItems[i];
                if (i == 0)
                {
                    if (SetActive(item))
                    {
                        updated.Add(item.AsNotification());
                    }

                }
                else if (i == 1 && displayItems[i].NotificationType == displayItems[0].NotificationType)
                {
                    if (SetActive(item))
                    {
                        updated.Add(item.AsNotification());
                    }
                }
                else if (item.DisplayEndTime.HasValue)
                {
                    displayItems.Remove(item);
                    AddItem(item, completeItems, (toInsert, itemx,_) => itemx.RequestedTime == toInsert.RequestedTime ? itemx.Id < toInsert.Id : itemx.RequestedTime < toInsert.RequestedTime);
                }
                else
                {
                    if (SetQueued(item))
                    {
                        updated.Add(item.AsNotification());
                    }
                }
            }

            // Every complete item gets a final state. Any item without an end time is stamped with
            // now and reported.
            foreach (var c in completeItems)
            {
                c.State = c.IsCancelled ? DriverNotificationItemState.Cancelled : DriverNotificationItemState.Complete;
                if (!c.DisplayEndTime.HasValue)
                {
                    c.SetEndTime(_systemTime.UtcTime);
                    updated.Add(c.AsNotification());
                }
            }

            return (displayItems, completeItems, updated.ToList());
        }

        /// <summary>
        /// Types that a pit-loop passing clears in OnPassingReceived.
        /// </summary>
        private static bool RequiresPit(DriverNotificationType notificationType) => notificationType == DriverNotificationType.PitEntry || notificationType == DriverNotificationType.PitExit || notificationType == DriverNotificationType.JumpStart || notificationType == DriverNotificationType.GridInfoNotAtAssembly || notificationType == DriverNotificationType.DriveThrough;

        /// <summary>
        /// Returns true to place itemToInsert before itemToCompare; prev is the element before
        /// itemToCompare, or null at the front. The first matching rule wins. Flags below priority
        /// 999 always go first. A 999 flag never goes before anything. Non-flags go behind urgent
        /// flags but ahead of 999 flags.
        /// </summary>
        private bool ShouldInsert(DriverNotificationItem itemToInsert, DriverNotificationItem itemToCompare, DriverNotificationItem prev)
        {
            if (itemToInsert.IsFlag)
            {
                return itemToInsert.Priority < 999;
            }

            if (itemToCompare.IsFlag)
            {
                return itemToCompare.Priority == 999;
            }

            // Overdue or in-pit items sink: a new item passes the first such item it meets, while
            // an overdue or in-pit item being inserted passes nothing here.
            if (itemToCompare.IsOverdue || itemToCompare.InPit)
            {
                return true;
            }

            if (itemToInsert.IsOverdue || itemToInsert.InPit)
            {
                return false;
            }

            // An item whose end time falls within the hold window from now goes ahead; a compared
            // item in that window is not passed.
            if (itemToInsert.DisplayEndTime.HasValue && itemToInsert.DisplayEndTime.Value.Between(_systemTime.UtcTime, _systemTime.UtcTime.Add(_holdTime().Seconds())))
            {
                // It may not have been shown, it may have been shown for longer than the min display time. 
                return true;
            }

            if (itemToCompare.DisplayEndTime.HasValue && itemToCompare.DisplayEndTime.Value.Between(_systemTime.UtcTime, _systemTime.UtcTime.Add(_holdTime().Seconds())))
            {
                // It may not have been shown, it may have been shown for longer than the min display time. 
                return false;
            }

            if (!itemToInsert.DisplayStartTime.HasValue && itemToInsert.NextDue > TimeStamp.Zero && itemToInsert.TimeToEol < MinDisplayTimeStamp)
            {
                // we should never start showing a notification on someone that is about to finish. Only exception is some things like interval notifications which appear to have a time to EOL of 0 not sure why yet.
                return false;
            }

            // An item already on screen that is between five seconds past and three seconds before
            // its end of lap keeps its place ahead.
            if (itemToInsert.DisplayStartTime.HasValue && itemToInsert.NextDue > TimeStamp.Zero)
            {
                // This one is being displayed, but adjustments might mt
                if (itemToInsert.TimeToEol.Between(TimeStamp.FromSeconds(-5), MinDisplayTimeStamp))
                {
                    return true;
                }
            }

            // Both have due times and a five-second window applies. Example: insert due 100 s
            // against compare due 106 s gives 105 < 106, so it goes before. Insert due 110 s
            // against 104 s gives 110 > 109, so it goes after. Inside the window, priority and
            // request order decide.
            if (itemToInsert.NextDue > TimeStamp.Zero && itemToCompare.NextDue > TimeStamp.Zero)
            {
                if (itemToInsert.NextDue.Add(5.Seconds()) < itemToCompare.NextDue)
                {
                    return true;
                }
                // Within the window, a higher-ranked item may pass when the compared item is due
                // within five seconds of the previous element's due time.
                if (itemToInsert.Priority < itemToCompare.Priority && prev != null && prev.NextDue > TimeStamp.Zero && itemToCompare.NextDue < prev.NextDue.Add(5.Seconds()))
                {
                    return true;
                }

                if (itemToInsert.NextDue > itemToCompare.NextDue.Add(5.Seconds()))
                {
                    return false;
                }
            }
            else if (itemToInsert.NextDue == TimeStamp.Zero && itemToInsert.SessionElapsedTime > TimeStamp.Zero && itemToCompare.NextDue == TimeStamp.Zero && itemToCompare.SessionElapsedTime > TimeStamp.Zero)
            {
                return itemToInsert.SessionElapsedTime < itemToCompare.SessionElapsedTime;
            }


            if (itemToInsert.RaceCompetitorId < 1 && itemToInsert.RequestedTime < itemToCompare.RequestedTime)
            {
                // Something where the person isn't used - should be displayed in order of request
                return false;
            }
            if (itemToCompare.RaceCompetitorId < 1 && itemToInsert.RequestedTime > itemToCompare.RequestedTime)
            {
                // Something where the person isn't used - should be displayed in order of request
                return false;
            }

            // Final tie-break: the lower priority number goes first, and equal priorities keep
            // arrival order.
            if (itemToInsert.Priority >= itemToCompare.Priority)
            {
                return false;
            }


            return true;
        }

        /// <summary>
        /// Re-sorts a copy of the display items with the rule and picks at most two to show. An
        /// urgent flag is taken as soon as it is reached, and ends the search. Unshown items less
        /// than three seconds from the end of a lap are skipped. A second pick is kept only if it
        /// is an urgent flag or has the same type as the first.
        /// </summary>
        private static IEnumerable<DriverNotificationItem> FindNextItemsToShow(IEnumerable<DriverNotificationItem> displayItems, Func<DriverNotificationItem, DriverNotificationItem, DriverNotificationItem, bool> rule)
        {
            var items = new List<DriverNotificationItem>();
            foreach (var item in displayItems)
            {
                AddItem(item, items, rule);
            }

            var result = new List<DriverNotificationItem>();
            for (var i = 0; i < items.Count; i++)
            {
                var item = items[i];
                if (item.NotificationType.IsFlag() && item.Priority < 999)
                {
                    result.Add(item);
                    break;
                }

                if (!item.DisplayStartTime.HasValue && item.TimeToEol > TimeStamp.Zero && item.TimeToEol < MinDisplayTimeStamp)
                {
                    continue;
                }

                var toAdd = item;
                // A later item can replace the candidate. That happens when the current choice is
                // more than five seconds past its end of lap and the other is under ten seconds.
                // It also happens when the other is due within five seconds after the candidate
                // and has a lower priority number.
                for (var j = i + 1; j < items.Count; j++)
                {
                    var other = items[j];
                    if (toAdd.TimeToEol < TimeStamp.FromSeconds(-5) && other.TimeToEol < TimeToEolThreshold )
                    {
                        toAdd = other;
                    }
                    else if (other.NextDue.Between(item.NextDue, item.NextDue.Add(5.Seconds())) && other.Priority < toAdd.Priority)
                    {
                        toAdd = other;
                    }
                }

                if (result.Count == 0)
                {
                    result.Add(toAdd);
                }
                else
                {
                    if (result[0].NotificationType != toAdd.NotificationType)
                    {
                        break;
                    }
                    result.Add(toAdd);
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Inserts before the first element for which the rule returns true, passing that element's
        /// predecessor. If no element matches, including on an empty list, the item is appended.
        /// The rule runs at most once per element.
        /// </summary>
        private static void AddItem(DriverNotificationItem item, IList<DriverNotificationItem> list, Func<DriverNotificationItem, DriverNotificationItem, DriverNotificationItem, bool> rule)
        {
            var i = 0;
            while (i < list.Count)
            {
                if (rule(item, list[i], i > 0 ? list[i -1] : null))
                {
                    list.Insert(i, item);
                    break;
                }

                i++;
            }

            // After an insert the count has grown past i, so this appends only when no position
            // was found.
            if (i == list.Count)
            {
                list.Add(item);
            }
        }

        /// <summary>
        /// An end time in the future, such as during a hold, keeps the item in the display list.
        /// </summary>
        private bool IsComplete(DriverNotificationItem item)
        {
            return item.IsCancelled || (item.DisplayEndTime.HasValue && item.DisplayEndTime <= _systemTime.UtcTime);
        }

        /// <summary>
        /// Sets the start time only when it is missing, so a re-activated item keeps its original
        /// start. The three-second check in OnPassingReceived relies on that start time.
        /// </summary>
        private bool SetActive(DriverNotificationItem item)
        {
            bool changed = false;
            if (!item.DisplayStartTime.HasValue)
            {
                item.SetStartTime(_systemTime.UtcTime);
                changed = true;
            }
            item.State = DriverNotificationItemState.Active;
            return changed;
        }

        /// <summary>
        /// Clearing the start time means the display clock restarts whenever the item becomes
        /// active again.
        /// </summary>
        private bool SetQueued(DriverNotificationItem item)
        {
            bool changed = false;
            if (item.DisplayStartTime.HasValue)
            {
                item.SetStartTime(null);
                changed = true;
            }
            item.State = DriverNotificationItemState.Queued;
            return changed;
        }
    }
}
