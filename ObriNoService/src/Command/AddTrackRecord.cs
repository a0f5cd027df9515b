/*
 * Creates a track record for a given track and race class, stores it in its own transaction,
 * returns it as a TrackRecordInfo and broadcasts a TrackRecordAdded notification. AddTrackRecord
 * ties the command name to its argument and response contracts and to AddTrackRecordImpl, which
 * does the work with an injected NHibernate session and messenger.
 */
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using ObriNo.Core;
using ObriNo.Core.Data;
using NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using ObriNoService.Extensions;
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Command
{
    public class AddTrackRecord : CommandBase<
        AddTrackRecordArgs,
        AddTrackRecordArgs.Response,
        AddTrackRecordImpl>
    {
        public override string Name => AddTrackRecordArgs.Command;
    }

    public class AddTrackRecordImpl :
        CommandImplBase<AddTrackRecordArgs, AddTrackRecordArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public AddTrackRecordImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override AddTrackRecordArgs.Response Execute(AddTrackRecordArgs args)
        {
            TrackRecordInfo newRecord;
            int trackRecordId = 0;

            using (var tx = _nhSession.BeginTransactionEx())
            {
                // The track and race class are attached with Load by id. Unlike the Get lookups in
                // the other commands, nothing here checks that they exist before the record is
                // saved.
                var record = new TrackRecord
                {
                    Track = _nhSession.Load<Track>(args.TrackId),
                    Class = _nhSession.Load<RaceClass>(args.RaceClassId),
                    SubClass = args.SubClass,
                    WhenSet = args.WhenSet,
                    LapTime = args.LapTime,
                    CompetitorName = args.SetBy,
                };

                _nhSession.Save(record);

                tx.Commit();

                // The DTO and the Id are read after Commit, so they reflect the stored record.
                newRecord = record.ToTrackRecordInfo();
                trackRecordId = record.Id;
            }
            
            // The notification is sent only after the transaction block has closed, so listeners
            // hear about a record that is already committed.
            if (newRecord is not null)
            {
                _messenger.Send(new TrackRecordAdded
                {
                    TrackRecordId = trackRecordId,
                    NewTrackRecordInfo = newRecord,
                });
            }
            
            return Success(new AddTrackRecordArgs.Response
            {
                NewRecord = newRecord
            });
        }

        /// <summary>
        /// The implementation owns its injected session and disposes it along with itself.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
