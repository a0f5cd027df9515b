/*
 * Overwrites an event's settings from an edit request and carries the effects into related
 * records, all in one transaction. Execute first checks that the event, promoter and track exist,
 * then copies the plain fields. It adjusts kart numbers when the number display mode changes and
 * shifts scheduled start times when the date moves. It also rebuilds the officials list, stores
 * report image file names and moves sessions off a replaced track. After commit it builds
 * EventInfo with the kart class ids, then sends EventUpdated and EventChanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ObriNo.Core.Extensions;
using ObriNoService.Contracts.Command;
using ObriNoService.Extensions;
using NHibernate;
using NHibernate.Linq;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model;
using ObriNoService.Contracts.Notification;
using Castle.Core;
using ObriNo.Core;
using ObriNo.Core.Enums;

namespace ObriNoService.Command
{
	public class UpdateEvent : CommandBase<UpdateEventArgs, UpdateEventArgs.Response, UpdateEventImpl>
	{
		public override string Name => UpdateEventArgs.Command;
	}

	public class UpdateEventImpl : CommandImplBase<UpdateEventArgs, UpdateEventArgs.Response>
	{
		private readonly IMessenger _messenger;
		private readonly ISession _nhSession;
		

		public UpdateEventImpl(ISession nhSession, IMessenger messenger)
		{
			_nhSession = nhSession;
			_messenger = messenger;
		}

		public override UpdateEventArgs.Response Execute(UpdateEventArgs args)
		{
			Event evt;
			List<int> kartClasses;
			Track originalTrack;
			Contracts.Dto.EventInfo eventInfo;
			using (var tx = _nhSession.BeginTransactionEx())
			{
				evt = _nhSession.Get<Event>(args.EventId);
				if (evt == null)
					throw new Exception($"Event {args.EventId} not found");

				var promoter = _nhSession.Get<Promoter>(args.PromoterId);
				if (promoter == null)
					throw new Exception($"Promoter {args.PromoterId} not found");

				var track = _nhSession.Get<Track>(args.TrackId);
				if(track == null)
					throw new Exception($"Track {args.TrackId} not found");

				kartClasses = _nhSession.GetKartClasses();
				evt.Groups.All(g => kartClasses.Contains(g.RaceClass.Id));

				// The old track is captured before it is overwritten, so the track-change step
				// near the end can find the sessions still pointing at it.
				originalTrack = evt.Track;

				evt.Name = args.NewName;
				evt.Date = args.NewDate;
				evt.EndDate = args.NewEndDate;
				evt.Promoter = promoter;
				evt.Track = track;
				evt.IsTeamEvent = args.IsTeamEvent;
				evt.PublishResultsToWeb = args.PublishResultToWeb;
				evt.ResultsEventCode = args.ResultsEventCode;
				evt.KartAssignmentType = args.KartAssignmentType;
				evt.RetainKartAcrossSessions = args.RetainKartAcrossSessions;
				evt.ShowInWebsiteEventList = args.ShowInWebsiteEventList;
				evt.CompetitorType = args.CompetitorType;
				evt.PrimaryTimingSource = args.PrimaryTimingSource;
				evt.UkartEventId = args.UkartEventId;
				evt.PublishScheduledStartTimes = args.PublishScheduledStartTimes;
				evt.PublishSessionRunningTime = args.PublishSessionRunningTime;
				evt.PublishNotifications = args.PublishNotifications;
				evt.QualifyingSessionPercentageThreshold = args.QualifyingSessionPercentageThreshold;

				// Kart numbers are touched only when the display mode actually changes; resending
				// the current mode leaves them as they are.
				if (evt.NumberDisplayMode != args.NumberDisplayMode)
				{
					if (args.NumberDisplayMode == NumberDisplayMode.KartNumber)
					{
						evt.NumberDisplayMode = NumberDisplayMode.KartNumber;
						// Switching to kart numbers fills blank kart numbers from the competitor
						// number, but only with the transponder map and retained karts. Kart
						// numbers that are already set are kept.
						if (args.UseTransponderMap && evt.RetainKartAcrossSessions)
						{
							// copy race number to kart number for those blank ones
							foreach (var ec in evt.EventCompetitors.Where(ec => string.IsNullOrWhiteSpace(ec.KartNumber)))
								ec.KartNumber = ec.Number;
						}
					}
					else
					{
						evt.NumberDisplayMode = NumberDisplayMode.CompetitorNumber;
						// Switching to competitor numbers without the transponder map clears every
						// competitor's kart number.
						if (args.UseTransponderMap == false)
						{
							foreach (var eventCompetitor in evt.EventCompetitors)
								eventCompetitor.KartNumber = null;
						}
					}
				}

				// The flag is stored after the mode block because that block reads the requested
				// value, not the event's old one.
				evt.UseTransponderMap = args.UseTransponderMap;

				// Nothing shifts unless the event has a scheduled start. The date comparison uses
				// that start, not each session's own date.
				if (evt.ScheduledStartTime.HasValue)
				{
					// update the session times to match the date if the date has changed
					if (evt.ScheduledStartTime.Value.Date != evt.Date.Date)
					{
						// The span is the whole-day difference. Moving the event two days later
						// gives plus two days, so a 09:00 start stays at 09:00 two days on; moving
						// earlier gives a negative span.
						var daySpanChange = evt.Date.Date - evt.ScheduledStartTime.Value.Date;
						evt.ScheduledStartTime = evt.ScheduledStartTime.Value.Add(daySpanChange);

						foreach (var s in evt.Sessions.Where(s => s.ScheduledStartTime.HasValue))
						{
							// Each session moves by the same number of days, keeping its time of day.
							s.ScheduledStartTime = s.ScheduledStartTime.Value.Add(daySpanChange);
						}
					}
				}

				// Existing officials are indexed by Id so matching entries are reused after the
				// list is cleared. Officials missing from the request end up removed.
				var existingOfficials = evt.Officials.ToDictionary(x => x.Id);
				evt.Officials.Clear();

				foreach (var official in args.Officials)
				{
					EventOfficial evtOfficial;
					// An Id below 1, or one not in the event, creates a new EventOfficial record.
					if (official.EventOfficialId < 1 || !existingOfficials.TryGetValue(official.EventOfficialId, out evtOfficial))
						evtOfficial = new EventOfficial();

					// Load references the official and role by id without needing them fetched
					// here.
					evtOfficial.Official = _nhSession.Load<Official>(official.OfficialId);
					evtOfficial.Role = _nhSession.Load<OfficialRole>(official.RoleId);
					evt.Officials.Add(evtOfficial);
				}

				// Only a non-blank path changes the stored image, and only its file name is kept.
				// A name equal to the promoter's image is stored as null.
				if (!string.IsNullOrWhiteSpace(args.EventReportImageFullName))
				{
					var filename = string.IsNullOrWhiteSpace(args.EventReportImageFullName) ? "" : Path.GetFileName(args.EventReportImageFullName);
					evt.EventReportImageFullName = string.Equals(filename, evt.Promoter.ReportImageFullName) ? null : filename;
				}

				if (!string.IsNullOrWhiteSpace(args.EventReportFooterImage))
				{
					var filename = string.IsNullOrWhiteSpace(args.EventReportFooterImage) ? "" : Path.GetFileName(args.EventReportFooterImage);
					evt.EventReportFooterImage = string.Equals(filename, evt.Promoter.ReportFooterImage) ? null : filename;
				}

				// handle race track changes
				if (originalTrack != null && track != null && originalTrack.Id != track.Id)
				{
					foreach (var session in _nhSession.Query<Session>().Where(s => s.Event == evt && s.Track == originalTrack).ToList())
					{
						session.Track = track;
					}
				}

				tx.Commit();

				// EventInfo is built after commit but still inside the using block, reusing the
				// kart class list read earlier.
				eventInfo = evt.ToEventInfo(kartClasses);
			}

			if (eventInfo != null)
				_messenger.Send(new EventUpdated { EventId = args.EventId, NewEventInfo = eventInfo });

			// EventChanged is sent with the event entity whether or not EventInfo was produced.
			_messenger.Send(new EventChanged { Event = evt });

			return Success(new UpdateEventArgs.Response());
		}

		public override void Dispose()
		{
			_nhSession.Dispose();
			base.Dispose();
		}
	}
}
