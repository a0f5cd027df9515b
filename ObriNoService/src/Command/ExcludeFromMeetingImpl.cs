/*
 * Excludes a competitor from a meeting inside one NHibernate transaction, then reissues and prints
 * results for the sessions the caller picked. Each session returned by Event.ExcludeFromMeeting is
 * recalculated and printed only if its id is in SessionIdsToReissue. Those sessions are queued,
 * and after Commit a ConfirmedResultChanged message is sent for each one. An exception skips both
 * Commit and every message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Reports;
using ObriNo.Reports.Result;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using Newtonsoft.Json.Linq;
using NHibernate;
using NHibernate.Linq;
using RaceManagement.Core;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Penalties;
using ISession = NHibernate.ISession;

namespace ObriNoService.Command
{
	public class ExcludeFromMeetingImpl : CommandImplBase<ExcludeFromMeetingArgs, ExcludeFromMeetingArgs.Response>
	{
		private readonly ISession _nhSession;
		private readonly IPrintProcessor _printProcessor;
		private readonly IMessenger _messenger;
	    private readonly ILogger _logger;

		public ExcludeFromMeetingImpl(ISession nhSession, IPrintProcessor printProcessor, IMessenger messenger, ILogger logger)
		{
			_nhSession = nhSession;
			_printProcessor = printProcessor;
			_messenger = messenger;
		    _logger = logger;
		}

		public override ExcludeFromMeetingArgs.Response Execute(ExcludeFromMeetingArgs args)
		{
			// One entry per reissued session, holding the session id and whether it is a
			// championship round.
			var confirmedSendArgs = new List<Tuple<int, bool>>();
			using (var tx = _nhSession.BeginTransactionEx())
			{
				var evt = _nhSession.Get<Event>(args.EventId);
				if (evt == null) { throw new Exception("Event " + args.EventId + " not found"); }

				// The competitor must belong to this event, so an id taken from another event
				// fails here even if it exists.
				var ec = evt.EventCompetitors.FirstOrDefault(x => x.Id == args.EventCompetitorId);
				if (ec == null) { throw new Exception("EventCompetitor " + args.EventCompetitorId + " not found"); }

				var printers = _nhSession.QueryOver<Printer>().List();
				// Options with zero copies are dropped. A blank PrinterName takes the first
				// printer flagged IsDefault, and any other name must match FriendlyName. Options
				// with no match are dropped, so {"",2} and {"X",1} with no printer named X give
				// one default printer with 2 copies.
				var printerInfos = args.PrinterOptions.Where(x => x.NumberOfCopies > 0)
									   .Select(x => Tuple.Create(x, printers.FirstOrDefault(p => string.IsNullOrWhiteSpace(x.PrinterName) ? p.IsDefault : p.FriendlyName == x.PrinterName)))
									   .Where(x => x.Item2 != null)
									   .Select(x => new PrinterInfo() { Printer = x.Item2, NumberOfCopies = x.Item1.NumberOfCopies })
									   .ToArray();

				// Load returns a proxy without querying, so an id with no row fails only when the
				// penalty type is first used.
				var penaltyType = _nhSession.Load<PenaltyTypeBase>(args.ExclusionOption == ExcludeFromMeetingType.Disqualify ? 9 : 6);
				foreach (var ses in evt.ExcludeFromMeeting(ec, args.ExclusionComment, penaltyType))
				{
					ResultReport report = null;
					try
					{
						if (args.SessionIdsToReissue.Contains(ses.Id))
						{
							// The result is marked amended only if it was already confirmed, and
							// the same test is passed to RecalculateResult.
							ses.ResultAmended = ses.Status == RaceStatus.ResultConfirmed;
							ses.RecalculateResult(ses.Status == RaceStatus.ResultConfirmed);
							// IsChampRound is true only when ChampRound has a value above zero, so
							// null or 0 gives false.
							confirmedSendArgs.Add(Tuple.Create(ses.Id, (ses.ChampRound.HasValue && ses.ChampRound.Value > 0)));
							var sdn = _nhSession.QueryOver<SpecificDriverNotification>().Where(n => n.Session.Id == ses.Id).List().AsEnumerable();
							report = new ResultReport(_printProcessor, new Dictionary<Session, Tuple<IEnumerable<ConfirmedResult>, IEnumerable<SpecificDriverNotification>>>
							{
							    {ses, Tuple.Create(ses.ConfirmedResults.AsEnumerable(), sdn)}
							}, false, false, null, _logger);
							report.PrepareDocument();
							report.Print(printerInfos);
						}
					}
					catch (Exception e)
					{
						// Only failures after the report was built are wrapped with its type name.
						// Earlier failures, such as recalculation, are rethrown unchanged.
						if (report != null)
						{
							throw new Exception("Error printing report " + report.GetType().Name, e);
						}

						throw;
					}
				}
				tx.Commit();
			}
			//Do list outside transaction to wait for commit
			confirmedSendArgs.ForEach(sid => _messenger.Send(new ConfirmedResultChanged() { EventId = args.EventId, SessionId = sid.Item1, IsChampRound = sid.Item2 }));
			return Success(new ExcludeFromMeetingArgs.Response());
		}

		public override void Dispose()
		{
			// The command owns the session and disposes it before the base class.
			_nhSession.Dispose();
			base.Dispose();
		}
	}
}
