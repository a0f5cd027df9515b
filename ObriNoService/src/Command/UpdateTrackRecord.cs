/*
 * Edits an existing track record's date set, lap time and competitor name, returns the updated
 * record as a TrackRecordInfo and broadcasts TrackRecordUpdated. The record is fetched by id
 * inside a transaction, and a missing id throws before any change. The record's track and class
 * cannot be changed by this command.
 */
using System;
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
    public class UpdateTrackRecord : CommandBase<
        UpdateTrackRecordArgs,
        UpdateTrackRecordArgs.Response,
        UpdateTrackRecordImpl>
    {
        public override string Name => UpdateTrackRecordArgs.Command;
    }

    public class UpdateTrackRecordImpl :
        CommandImplBase<UpdateTrackRecordArgs, UpdateTrackRecordArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public UpdateTrackRecordImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override UpdateTrackRecordArgs.Response Execute(UpdateTrackRecordArgs args)
        {
            TrackRecordInfo updatedRecord;
            int trackRecordId = 0;
            using (var tx = _nhSession.BeginTransactionEx())
            {
                var record = _nhSession.Get<TrackRecord>(args.TrackRecordId);
                if (record is null)
                {
                    throw new Exception($"TrackRecord {args.TrackRecordId} not found");
                }
                
                // These three fields are overwritten as given. The new lap time is not compared
                // with the old one.
                record.WhenSet = args.WhenSet;
                record.LapTime = args.LapTime;
                record.CompetitorName = args.SetBy;

                // The changes reach the database through NHibernate change tracking of the loaded
                // record when the transaction commits.
                tx.Commit();

                // The DTO is built after commit, so it reflects the stored values.
                updatedRecord = record.ToTrackRecordInfo();
                trackRecordId = record.Id;
            }
            
            // The notification is sent only after the transaction block closes, so listeners see a
            // committed change.
            if (updatedRecord is not null)
            {
                _messenger.Send(new TrackRecordUpdated
                {
                    TrackRecordId = trackRecordId,
                    NewTrackRecordInfo = updatedRecord,
                });
            }
            
            return Success(new UpdateTrackRecordArgs.Response
            {
                UpdatedRecord = updatedRecord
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
