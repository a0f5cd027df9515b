/*
 * Creates a new maintenance kart in a race class, rejecting any name already used by a
 * non-archived kart, and records its initial transponder and a zero usage log. When a Transponder
 * row matches the supplied number, its long number is stored; otherwise the supplied number is
 * stored as given. All writes happen in one transaction, and the KartAdded and
 * KartTransponderChanged messages go out after it. The implementation disposes its NHibernate
 * session when it is itself disposed.
 */
using System;
using System.Linq;
using ObriNo.Core;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model.Maintenance;

namespace ObriNoService.Command
{
    public class AddKart : CommandBase<
        AddKartArgs,
        AddKartArgs.Response,
        AddKartImpl
    >
    {
        public override string Name => AddKartArgs.Command;
    }

    public class AddKartImpl
        : CommandImplBase<AddKartArgs, AddKartArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public AddKartImpl(
            ISession nhSession,
            IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override AddKartArgs.Response Execute(AddKartArgs args)
        {
            ObriNoService.Contracts.Dto.KartInfo kartInfo;
            RaceManagement.Core.Model.Maintenance.Kart kart;
            using (var tx = _nhSession.BeginTransactionEx())
            {
                var kartClass = _nhSession.Get<RaceManagement.Core.Model.RaceClass>(args.RaceClassId);
                if (kartClass == null)
                {
                    throw new Exception($"RaceClass {args.RaceClassId} not found");
                }

                // Name uniqueness is checked only against karts that are not archived, so an
                // archived kart's name can be used again. The error names the first clash by its
                // class name and number.
                var kartsWithSameName = _nhSession.Query<RaceManagement.Core.Model.Maintenance.Kart>()
                    .Where(k => k.Archived == false && k.Name == args.NewName)
                    .ToList();

                if (kartsWithSameName.Any())
                {
                    throw new Exception("This name is already used by kart " +
                                         kartsWithSameName[0].Class.Name + " " +
                                         kartsWithSameName[0].Number);
                }

                // For example, if the supplied number matches a transponder whose LongNumber is
                // 1234567, then 1234567 is logged. With no matching row, the raw argument is
                // logged unchanged.
                var transponder = _nhSession.Get<RaceManagement.Core.Model.Transponder>(args.TransponderNumber);
                var longTransponderNum = transponder?.LongNumber ?? args.TransponderNumber;

                kart = new RaceManagement.Core.Model.Maintenance.Kart
                {
                    Name = args.NewName,
                    Number = args.NewNumber,
                    Class = kartClass,
                    ChassisNumber = args.ChassisNumber,
                    EngineNumber = args.EngineNumber,
                    Archived = false,
                    IsAvailable = args.IsAvailable
                };
                // The transponder log is keyed by the local creation time, while the usage log
                // below uses the UTC date.
                kart.TransponderLog[DateTime.Now] = longTransponderNum;
                _nhSession.Save(kart);

                // A usage entry for today with zero laps and zero run time gives the new kart a
                // starting record.
                _nhSession.Save(new RaceManagement.Core.Model.Maintenance.KartUsageLog
                {
                    Kart = kart,
                    UsageDate = DateTime.UtcNow.Date,
                    Laps = 0,
                    RunTime = ObriNo.Core.Model.TimeStamp.Zero
                });

                tx.Commit();
                // The snapshot is taken after Save, so the KartId it carries is the one returned
                // to the caller and sent in KartAdded.
                kartInfo = kart.ToKartInfo();
            }
            
            _messenger.Send(new KartAdded
            {
                KartId = kartInfo.KartId,
                NewKartInfo = kartInfo
            });

            // OldTransponder is 0 for a new kart. The new value is read from the kart itself
            // rather than from the argument.
            _messenger.Send(new KartTransponderChanged
            {
                Kart = kart,
                OldTransponder = 0,
                NewTransponder = kart.TransponderNumber
            });

            return Success(new AddKartArgs.Response
            {
                KartId = kartInfo.KartId
            });
        }

        /// <summary>
        /// The injected NHibernate session is disposed first, then the base class cleans up.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
