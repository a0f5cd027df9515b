/*
 * Adds race classes to an existing event in one NHibernate transaction, then reports the event's
 * new state. Execute loads the event and turns each requested class into a championship. It
 * attaches these to the event and adds a default competitor group for each one. After the commit,
 * the event is converted to an info object with the kart classes and sent as an EventUpdated
 * message.
 */
using NHibernate.Linq;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Championships;
using System;
using System.Linq;
using ObriNo.Core;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using NHibernate;

namespace ObriNoService.Command
{
	public class AddClassesToEventImpl
		: CommandImplBase<AddClassesToEventArgs, AddClassesToEventArgs.Response>
	{
		private readonly ISession _nhSession;
		private readonly IMessenger _messenger;

		public AddClassesToEventImpl(ISession nhSession, IMessenger messenger)
		{
			_nhSession = nhSession;
			_messenger = messenger;
		}

		public override AddClassesToEventArgs.Response Execute(AddClassesToEventArgs args)
		{
			EventInfo updatedEventInfo;
			using (var transaction = _nhSession.BeginTransactionEx())
			{
				var targetEvent = _nhSession.Get<Event>(args.EventId);
				if (targetEvent == null)
				{
					// An unknown event id throws before anything changes, and the transaction is
					// disposed without a commit.
					throw new Exception($"Event {args.EventId} not found");
				}

				var championships = args.Classes
					.Select(c =>
					{
						var raceClass = _nhSession.Get<RaceClass>(c.RaceClassId);
						// A class with no ChampionshipId gets a dummy championship built from its
						// RaceClass.
						return c.ChampionshipId == null
							? Championship.CreateDummy(raceClass)
							: _nhSession.Get<Championship>(c.ChampionshipId.Value);
					})
					.ToList();

				targetEvent.AddChampionships(championships);
				foreach (var ch in championships)
				{
					// UseTxMap is set only when the event uses a transponder map and the class is
					// not owner-driver; a null IsOwnerDriver counts as false.
					var group = new CompetitorGroup
					{
						RaceClass = ch.RaceClass,
						Name = ch.RaceClass.Name,
						IsDefault = true,
						UseTxMap = targetEvent.UseTransponderMap && !ch.RaceClass.IsOwnerDriver.GetValueOrDefault()
					};
					targetEvent.AddGroup(group);
				}

				var kartClasses = _nhSession.GetKartClasses();
				transaction.Commit();
				updatedEventInfo = targetEvent.ToEventInfo(kartClasses);
			}

			// The message is sent outside the using block, so it goes out only after a successful
			// commit.
			_messenger.Send(new EventUpdated
			{
				EventId = args.EventId,
				NewEventInfo = updatedEventInfo
			});

			return Success(new AddClassesToEventArgs.Response());
		}

		public override void Dispose()
		{
			_nhSession.Dispose();
			base.Dispose();
		}
	}
}
