/*
 * Declares what the rest of the engine calls to put driver notifications on the display and take
 * them off, and the streams that report the resulting state. Competitor calls take a session id,
 * the race competitor's id and the competitor number as text, plus a message or comment string;
 * most flag and light calls take only a session id. Most Show methods have a Clear method of the
 * same name. Notifications can also be removed by id or by type through CancelNotification and
 * ClearCurrentNotification.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Threading.Tasks;
using ObriNo.Core.Enums;
using RaceManagement.Core.Model;

namespace RaceManagement.Timing.Engine.Notification
{
    /// <summary>
    /// Driver notifications (warnings, penalties, flags and lights) shown on the notification
    /// display, as the marshal commands request them.
    /// </summary>
    public interface INotificationService
    {
        bool ShowKnob { get; }
        /// <summary>
        /// An array here, while IDriverNotificationDisplay.Filter is an IList&lt;int&gt;, so
        /// copying one into the other needs a conversion.
        /// </summary>
        int[] Filter { get; }
        /// <summary>
        /// Takes only a session id; the signature offers no filter by state or type, so callers
        /// narrow the result themselves.
        /// </summary>
        IEnumerable<DriverNotification> GetAllNotificationsForSession(int sessionid);
        /// <summary>
        /// Values share the shape of the first three arguments of
        /// IDriverNotificationDisplay.ShowNotification: the type and two number tuples, without the
        /// comment.
        /// </summary>
        IObservable<Tuple<DriverNotificationType, Tuple<string, string, string>, Tuple<string, string, string>>> CurrentStatus { get; }
        /// <summary>
        /// Unit carries no data: a subscriber learns only that something changed and has to read
        /// the notifications again, for example with GetAllNotificationsForSession.
        /// </summary>
        IObservable<Unit> NotificationsChanged { get; }
        IObservable<Tuple<bool, bool>> DisplayStateChanged { get; }
        /// <summary>
        /// The Add methods up to AddBlackFlag name their text parameter message and those after it
        /// comment; the types and order are the same throughout.
        /// </summary>
        Task AddContactWarning(int sessionId, int raceCompetitorId, string competitorNumber, string message);
        Task AddKerbWarning(int sessionId, int raceCompetitorId, string competitorNumber, string message);
        Task AddFlagsWarning(int sessionId, int raceCompetitorId, string competitorNumber, string message);
        Task AddTrackLimitsWarning(int sessionId, int raceCompetitorId, string competitorNumber, string message);
        Task AddConeWarning(int sessionId, int raceCompetitorId, string competitorNumber, string message);
        Task AddOtyWarning(int sessionId, int raceCompetitorId, string competitorNumber, string message);
        Task AddGeneralWarning(int sessionId, int raceCompetitorId, string competitorNumber, string message);
        Task AddConePenalty(int sessionId, int raceCompetitorId, string competitorNumber, string message);
        Task AddGeneralPenalty(int sessionId, int raceCompetitorId, string competitorNumber, string message);
        Task AddMechanical(int sessionId, int raceCompetitorId, string competitorNumber, string message);
        Task AddKnob(int sessionId, int raceCompetitorId, string competitorNumber, string message);
        Task AddVisor(int sessionId, int raceCompetitorId, string competitorNumber, string message);
        Task AddBlackFlag(int sessionId, int raceCompetitorId, string competitorNumber, string message);
        Task AddDriveThrough(int sessionId, int raceCompetitorId, string competitorNumber, string comment);
        Task AddUnderInvestigation(int sessionId, int raceCompetitorId, string competitorNumber, string comment);
        Task AddBlocking(int sessionId, int raceCompetitorId, string competitorNumber, string comment);
        Task AddCalmDown(int sessionId, int raceCompetitorId, string competitorNumber, string comment);
        Task AddNoFurtherAction(int sessionId, int raceCompetitorId, string competitorNumber, string comment);
        Task AddPedals(int sessionId, int raceCompetitorId, string competitorNumber, string comment);
        Task AddWeaving(int sessionId, int raceCompetitorId, string competitorNumber, string comment);
        Task AddAbc(int sessionId, int raceCompetitorId, string competitorNumber, string comment);
        Task AddComeIn(int sessionId, int raceCompetitorId, string competitorNumber, string comment);
        /// <summary>
        /// Same parameters as the Add methods around it, though its name has no Add prefix.
        /// </summary>
        Task Service(int sessionId, int raceCompetitorId, string competitorNumber, string comment);
        Task AddNoBumping(int sessionId, int raceCompetitorId, string competitorNumber, string comment);
        Task AddTxFail(int sessionId, int raceCompetitorId, string competitorNumber, string comment);
        Task AddThreeSecPenalty(int sessionId, int raceCompetitorId, string competitorNumber, string comment);
        Task AddFiveSecPenalty(int sessionId, int raceCompetitorId, string competitorNumber, string comment);
        /// <summary>
        /// The only Show method without a session id, so this call ties the text to no session.
        /// </summary>
        Task ShowText(string comment);
        Task ShowFlashingGreenFlag(int sessionId);
        Task ShowStationaryGreenFlag(int sessionId);
        Task ShowStationaryYellowFlag(int sessionId);
        Task ShowFlashingYellowFlag(int sessionId);
        Task ShowFlashingRedFlag(int sessionId);
        Task ShowStationaryRedFlag(int sessionId);
        Task ShowFalseStart(int sessionId);
        Task ShowFlashingBlueFlag(int sessionId);
        Task ShowStationaryBlueFlag(int sessionId);
        Task ShowFlashingWhiteFlag(int sessionId);
        Task ShowStationaryWhiteFlag(int sessionId);
        Task ShowSlipperyFlag(int sessionId);
        /// <summary>
        /// With ShowFinalLap, the only Show methods taking automatic and showImmediately; the other
        /// flag and light calls take just the session id.
        /// </summary>
        Task ShowChequeredFlag(int sessionId, bool automatic, bool showImmediately);
        Task ShowBattenburgFlag(int sessionId);
        Task ShowRedLights(int sessionId);
        Task ShowGreenLights(int sessionId);
        Task ShowCikStartLights(int sessionId);
        /// <summary>
        /// Has no Clear counterpart, unlike most Show methods here.
        /// </summary>
        Task ShowCikStartAbort(int sessionId);
        Task ShowFinalLap(int sessionId, bool automatic, bool showImmediately);
        Task ShowPoleDriverSlowDownFlag(int sessionId);
        Task ShowSlowDownFlag(int sessionId);
        Task ShowStayInFormationFlag(int sessionId);
        Task ShowEnginesOffFlag(int sessionId);
        Task ShowStartEnginesFlag(int sessionId);
        Task ShowCikMoveOverFlag(int sessionId);
        Task ShowFuelBayOpen(int sessionId);
        Task ShowFuelBayClosed(int sessionId);
        Task ShowNationalFlag(int sessionId);
        Task ShowSlowBoard(int sessionId);
        Task ShowClearGrid(int sessionId);
        Task ClearStationaryYellowFlag(int sessionId);
        Task ClearFlashingYellowFlag(int sessionId);
        Task ClearFlashingGreenFlag(int sessionId);
        Task ClearStationaryGreenFlag(int sessionId);
        Task ClearFlashingBlueFlag(int sessionId);
        Task ClearStationaryBlueFlag(int sessionId);
        Task ClearFlashingWhiteFlag(int sessionId);
        Task ClearStationaryWhiteFlag(int sessionId);
        Task ClearBattenburgFlag(int sessionId);
        Task ClearSlipperyFlag(int sessionId);
        Task ClearChequeredFlag(int sessionId);
        Task ClearRedLights(int sessionId);
        Task ClearCikStartLights(int sessionId);
        Task ClearFlashingRedFlag(int sessionId);
        Task ClearStationaryRedFlag(int sessionId);
        Task ClearGreenLights(int sessionId);
        Task ClearFinalLap(int sessionId);
        Task ClearFalseStart(int sessionId);
        Task ClearPoleDriverSlowDown(int sessionId);
        Task ClearSlowDown(int sessionId);
        Task ClearStayInFormation(int sessionId);
        Task ClearEnginesOff(int sessionId);
        Task ClearStartEngines(int sessionId);
        Task ClearCikMoveOver(int sessionId);
        Task ClearFuelBayOpen(int sessionId);
        Task ClearFuelBayClosed(int sessionId);
        Task ClearNationalFlag(int sessionId);
        Task ClearSlowBoard(int sessionId);
        /// <summary>
        /// The Clear counterpart of ShowClearGrid; the doubled word is that flag's name after the
        /// Clear prefix.
        /// </summary>
        Task ClearClearGrid(int sessionId);
        /// <summary>
        /// Names one notification by id alone, whereas ClearCurrentNotification takes a type and an
        /// id that may be null.
        /// </summary>
        Task CancelNotification(int notificationId);
        /// <summary>
        /// The id is nullable, so a caller may pass only the type.
        /// </summary>
        Task ClearCurrentNotification(DriverNotificationType type, int? notificationId);    }
}
