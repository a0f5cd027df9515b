/*
 * Edits a kart's details and records transponder changes. Execute loads the kart and its target
 * class, and rejects an active kart whose name is already used by another active kart. It copies
 * the fields, resolves the transponder number and adds a timestamped log entry when the number
 * changes. After commit it sends KartUpdated, and KartTransponderChanged only when the transponder
 * differs.
 */
using System;
using System.Linq;

using ObriNo.Core.Extensions;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;

using Castle.Core;

using NHibernate;
using NHibernate.Linq;

using RaceManagement.Core.Extensions;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model.Maintenance;
using ObriNo.Core;

namespace ObriNoService.Command
{
	public class UpdateKart : CommandBase<UpdateKartArgs, UpdateKartArgs.Response, UpdateKartImpl>
	{
		public override string Name => UpdateKartArgs.Command;
	}

	public class UpdateKartImpl : CommandImplBase<UpdateKartArgs, UpdateKartArgs.Response>
	{
		private readonly ISession _nhSession;
		private readonly IMessenger _messenger;
		public UpdateKartImpl(ISession nhSession, IMessenger messenger)
		{
			_nhSession = nhSession;
			_messenger = messenger;
		}
		public override UpdateKartArgs.Response Execute(UpdateKartArgs args)
		{
			Contracts.Dto.KartInfo newKartInfo;
			Kart kart;
			int oldTransponder = 0, newTransponder = 0;

			using (var tx = _nhSession.BeginTransactionEx())
			{
				kart = _nhSession.Get<Kart>(args.KartId);
				if (kart == null)
					throw new Exception($"Kart {args.KartId} not found");

				// The current class is reused when the id is unchanged, so the lookup runs only on
				// a class change.
				var raceClass = kart.Class.Id == args.RaceClassId ? kart.Class : _nhSession.Get<RaceManagement.Core.Model.RaceClass>(args.RaceClassId);
				if (raceClass == null)
					throw new Exception($"RaceClass {args.RaceClassId} not found");

				// The duplicate-name check runs only when the kart stays active. Archived karts
				// are neither checked nor counted as clashes.
				if (args.Archived == false)
				{
					var duplicates = _nhSession.Query<Kart>().Where(k => k.Id != args.KartId && k.Archived == false && k.Name == args.NewName).ToList();
					if (duplicates.Any())
						throw new Exception($"This name is already used by kart {duplicates[0].Class.Name} {duplicates[0].Number}");
				}

				kart.Archived = args.Archived;
				kart.IsAvailable = args.IsAvailable;
				kart.Name = args.NewName;
				kart.Number = args.NewNumber;
				kart.Class = raceClass;
				kart.ChassisNumber = args.ChassisNumber;
				kart.EngineNumber = args.EngineNumber;

				// The argument is tried as a Transponder key: if a record exists, its LongNumber
				// is stored; otherwise the raw argument is. For example, with no record for 1234,
				// the value 1234 is kept.
				var newTransponderNumber = _nhSession.Get<RaceManagement.Core.Model.Transponder>(args.TransponderNumber)?.LongNumber ?? args.TransponderNumber;

				// On a change, the log gets an entry keyed by the current local time, and both
				// numbers are kept for the notification.
				if (kart.TransponderNumber != newTransponderNumber)
				{
					oldTransponder = kart.TransponderNumber;
					newTransponder = newTransponderNumber;
					kart.TransponderLog[DateTime.Now] = newTransponderNumber;
				}

				kart.Notes = args.Notes;

				tx.Commit();

				newKartInfo = kart.ToKartInfo();
			}

			_messenger.Send(new KartUpdated { KartId = newKartInfo.KartId, NewKartInfo = newKartInfo});

			// Both numbers stay 0 when the transponder is unchanged, so no transponder
			// notification is sent.
			if (oldTransponder != newTransponder)
				_messenger.Send(new KartTransponderChanged { Kart = kart, OldTransponder = oldTransponder, NewTransponder = newTransponder  });

			return Success(new UpdateKartArgs.Response());
		}
		public override void Dispose()
		{
			_nhSession.Dispose();
			base.Dispose();
		}
	}
}
