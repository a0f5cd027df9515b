/*
 * Creates or renames the competitor groups of one event and race class, then broadcasts the
 * result. Execute loads the event and walks the requested groups: an Id of 0 adds a new group for
 * the request's race class, and any other Id updates the matching existing group. Once the
 * transaction commits, it sends CompetitorGroupsChanged with that class's groups. It then sends
 * EventUpdated and EventChanged, all from inside the transaction's using block.
 */
using System.Linq;

using ObriNo.Core.Extensions;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;

using Castle.Core;

using NHibernate;

using RaceManagement.Core.Extensions;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model;

using CompetitorGroup = RaceManagement.Core.Model.CompetitorGroup;
using ObriNo.Core;

namespace ObriNoService.Command
{
	public class UpdateCompetitorGroups : CommandBase<UpdateCompetitorGroupsArgs, UpdateCompetitorGroupsArgs.Response, UpdateCompetitorGroupsImpl>
	{
		public override string Name => UpdateCompetitorGroupsArgs.Command;
	}

	public class UpdateCompetitorGroupsImpl : CommandImplBase<UpdateCompetitorGroupsArgs, UpdateCompetitorGroupsArgs.Response>
	{
		private readonly ISession _nhSession;
		private readonly IMessenger _messenger;
		public UpdateCompetitorGroupsImpl(ISession nhSession, IMessenger messenger)
		{
			_nhSession = nhSession;
			_messenger = messenger;
		}

		public override UpdateCompetitorGroupsArgs.Response Execute(UpdateCompetitorGroupsArgs args)
		{
			using (var tx = _nhSession.BeginTransactionEx())
			{
				var evt = _nhSession.Get<Event>(args.EventId);

				foreach (var grp in args.CompetitorGroups)
				{
					// Id 0 marks a new group. Its transponder-map flag is set only when the event
					// uses the map and the class is not owner-driver, with a null IsOwnerDriver
					// counting as false.
					if (grp.Id == 0)
					{
						var raceClass = _nhSession.Get<RaceClass>(args.RaceClassId);
						evt.AddGroup(new CompetitorGroup { Name = grp.Name, ShortCode = grp.ShortCode , RaceClass = raceClass, UseTxMap = evt.UseTransponderMap && !raceClass.IsOwnerDriver.GetValueOrDefault() });
					}
					else
					{
						var existingRecord = evt.Groups.FirstOrDefault(x => x.Id == grp.Id);
						// Ids that match no group of the event are skipped without error.
						if (existingRecord != null)
						{
							existingRecord.Name = grp.Name;
							existingRecord.ShortCode = grp.ShortCode;
							// IsDefault becomes true only when the request lists exactly one
							// group. With two or more groups, every updated existing group loses
							// the flag. Groups left out of the request are not touched.
							existingRecord.IsDefault = args.CompetitorGroups.Length == 1;
						}
					}
				}

				// Kart class ids are read before commit and reused to flag each group and to build
				// the event info.
				var kartClasses = _nhSession.GetKartClasses();
				tx.Commit();
				var compGroupsChanged = new CompetitorGroupsChanged
				{
					EventId = args.EventId,
					RaceClassId = args.RaceClassId,
					Groups = evt.Groups.Where(g => g.RaceClass.Id == args.RaceClassId).Select(g => g.ToCompetitorGroupInfo(evt, kartClasses.Contains(g.RaceClass.Id))).ToArray()
				};

				_messenger.Send(compGroupsChanged);

				var evtInfo = evt.ToEventInfo(kartClasses);
				_messenger.Send(new EventUpdated { EventId = args.EventId, NewEventInfo = evtInfo});
				_messenger.Send(new EventChanged { Event = evt });
			}
			
			return Success(new UpdateCompetitorGroupsArgs.Response());
		}

		public override void Dispose()
		{
			_nhSession.Dispose();
			base.Dispose();
		}
	}
}
