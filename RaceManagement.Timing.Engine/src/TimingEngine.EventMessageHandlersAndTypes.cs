/*
 * Message handlers inside TimingEngine react to transponder, event and web-publisher URL changes
 * by forwarding each payload into the engine's own state. The event and URL messages each have a
 * CanHandle predicate that returns false once the engine is disposed. The file also defines two
 * plain data types: a queued competitor's booking, and a warning tied to a session.
 */
using System;
using System.Collections.Concurrent;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using Newtonsoft.Json;
using NHibernate;
using NHibernate.Linq;
using RaceManagement.Core;
using RaceManagement.Core.Data;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model;
using SafetyLights = RaceManagement.Timing.Engine.SafetyLights;
using Maintenance = RaceManagement.Core.Model.Maintenance;
using System.Reactive.Linq;
using ObriNo.Core;
using RLinq = System.Reactive.Linq;


namespace RaceManagement.Timing.Engine
{
    public partial class TimingEngine : ITimingEngine, IDisposable {

        void HandleTransponderChanged(TransponderChanged msg)
        {
            OnTransponderChanged(msg.Transponder);
        }

        /// <summary>
        /// Returns false after disposal, so a disposed engine turns away event changes.
        /// </summary>
        bool CanHandleEventChanged(EventChanged x)
        {
            return !_disposed;
        }

        void HandleEventChanged(EventChanged msg)
        {
            // Passes on only the event's Id, not the Event object carried by the message.
            OnEventChanged(msg.Event.Id);
        }

        bool CanHandleWebPublisherUrlChanged(WebPublisherUrlChanged x)
        {
            return !_disposed;
        }

        void HandleWebPublisherUrlChanged(WebPublisherUrlChanged msg)
        {
            // If Race, its Event or the Promoter is null, the new URL is dropped without any
            // error.
            if (Race?.Event?.Promoter != null)
            {
                Race.Event.Promoter.WebPublishUri = msg.WebPublisherUrl;
            }
        }

    }

    /// <summary>
    /// Describes one competitor waiting in the queue: the booked session, the kart and how long the
    /// run lasts.
    /// </summary>
    public class CompetitorQueueEntry
    {
        public int EventCompetitorId { get; set; }
        public string CompetitorName { get; set; }
        public Maintenance.Kart Kart { get; set; }
        public int BookedSessionId { get; set; }
        public SessionDuration RunDuration { get; set; }
    }

    /// <summary>
    /// Fields have private setters, so a warning's session and message are fixed once it is built.
    /// </summary>
    public class TimingWarning
    {
        public TimingWarning(int sessionId, string message)
        {
            this.SessionId = sessionId;
            this.Message = message;
        }

        public int SessionId { get; private set; }
        public string Message { get; private set; }
    }
}
