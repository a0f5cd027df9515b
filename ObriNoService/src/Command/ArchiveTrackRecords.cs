/*
 * Archives the track records of one class on one track that were set before a given date, and
 * changes the best-lap status of older confirmed results. Inside a single transaction, each
 * matching TrackRecord is copied into a new TrackRecordArchive row and then deleted. In the same
 * transaction, confirmed results from sessions on that track before the date get the TrackRecord
 * status. After the commit, one TrackRecordDeleted notification is sent for each archived record
 * id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using NHibernate;
using NHibernate.Linq;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;

namespace ObriNoService.Command {
    public class ArchiveTrackRecords : CommandBase<ArchiveTrackRecordsArgs, ArchiveTrackRecordsArgs.Response, ArchiveTrackRecordsImpl> {
        public override string Name => ArchiveTrackRecordsArgs.Command;
    }

    public class ArchiveTrackRecordsImpl : CommandImplBase<ArchiveTrackRecordsArgs, ArchiveTrackRecordsArgs.Response> {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public ArchiveTrackRecordsImpl(ISession nhSession, IMessenger messenger) {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        /// <summary>
        /// Moves every record of the class on the track set before the archive date into the archive table, then
        /// marks older results as track-record holders; all of it is one transaction.
        /// </summary>
        public override ArchiveTrackRecordsArgs.Response Execute(ArchiveTrackRecordsArgs args) {
            // The ids gathered here are sent as notifications only after the transaction has
            // committed, so a failed commit sends none of them.
            var trackRecordsToArchive = new List<int>();
            using (var t = _nhSession.BeginTransactionEx()) {
                // Because .Date drops the time part, only records set strictly before midnight at
                // the start of the archive date are taken, and a record set on that day stays.
                var trackRecords = _nhSession.Query<TrackRecord>()
                    .Where(r => r.Class.Id == args.RaceClassId && r.Track.Id == args.TrackId && r.WhenSet < args.ArchiveDate.Date);
                // Without MatchSubClass, records of every subclass of the class are archived
                // together.
                if (args.MatchSubClass) {
                    trackRecords = trackRecords.Where(r => r.SubClass == args.SubClass);
                }

                foreach (var record in trackRecords.ToList()) {
                    // The archive row copies the record's fields and stamps WhenArchived in UTC,
                    // and the clock is read anew for each record.
                    _nhSession.Save(new TrackRecordArchive {
                        Class = record.Class,
                        Track = record.Track,
                        SubClass = record.SubClass,
                        LapTime = record.LapTime,
                        WhenSet = record.WhenSet,
                        CompetitorName = record.CompetitorName,
                        WhenArchived = DateTime.UtcNow
                    });
                        
                    // The save and the delete share one transaction, so if the commit fails
                    // neither the archive row nor the deletion is kept.
                    _nhSession.Delete(record);
                    
                    trackRecordsToArchive.Add(record.Id);
                }
                
                // Handle Retrospective changes
                var retrospectiveResults = _nhSession.Query<ConfirmedResult>()
                    .Where(cr => cr.Session.Track.Id == args.TrackId
                                 && cr.RaceCompetitor.EventCompetitor.Competitor.RaceClass.Id == args.RaceClassId
                                 && cr.Session.RaceStartTime < args.ArchiveDate.Date
                                 && cr.BestLapStatus != ResultBestLapStatus.TrackRecord);
            
                // This is the same subclass filter as for the records, applied here to the
                // competitor's subclass.
                if (args.MatchSubClass) {
                    retrospectiveResults = retrospectiveResults.Where(cr =>
                        cr.RaceCompetitor.EventCompetitor.Competitor.SubClass == args.SubClass);
                }

                // The query already leaves out results marked TrackRecord, so each result is
                // updated at most once per run.
                foreach (var result in retrospectiveResults.ToList()) {
                    result.BestLapStatus = ResultBestLapStatus.TrackRecord;
                    _nhSession.Update(result);
                }
                
                t.Commit();
            }

            // Send update for each individual track record
            foreach (var recordId in trackRecordsToArchive) {
                // One message is sent per archived record id, and nothing is sent when no record
                // matched.
                _messenger.Send(new TrackRecordDeleted() {
                    TrackRecordId = recordId
                });
            }

            return Success(new ArchiveTrackRecordsArgs.Response());
        }

        public override void Dispose() {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
