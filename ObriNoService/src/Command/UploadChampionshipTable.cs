/*
 * Builds the JSON table for one championship and sends it to the results API. It uses the promoter
 * of the championship's latest scored event, or the default promoter when no score refers to an
 * event. Reads go through a read-only session, and nothing is written locally. A missing table or
 * promoter throws, while a failed upload returns an unsuccessful response carrying its error
 * message.
 */
using System;
using ObriNoService.Contracts.Command;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using System.Collections.Generic;
using System.Linq;
using NHibernate.Linq;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Championships;
using RaceManagement.Exports;
using RaceManagement.Exports.Excel.ChampTable;

namespace ObriNoService.Command
{
    public class UploadChampionshipTable : CommandBase<UploadChampionshipTableArgs, UploadChampionshipTableArgs.Response, UploadChampionshipTableImpl>
    {
        public override string Name { get { return UploadChampionshipTableArgs.Command; } }
    }

    public class UploadChampionshipTableImpl : CommandImplBase<UploadChampionshipTableArgs, UploadChampionshipTableArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;
        private readonly IResultApiClient _resultApiClient;

        public UploadChampionshipTableImpl(IReadOnlySession nhSession, IResultApiClient resultApiClient)
        {
            _nhSession = nhSession;
            _resultApiClient = resultApiClient;
        }

        public override UploadChampionshipTableArgs.Response Execute(UploadChampionshipTableArgs args)
        {
            // Only the first table found for the championship is used.
            var champTable = _nhSession.QueryOver<ChampionshipTable>().Where(c => c.Championship.Id == args.ChampionshipId).List().FirstOrDefault();
            if (champTable == null)
            {
                throw new Exception(string.Format("No championship table found for championship {0}", args.ChampionshipId));
            }

            // Scores are flattened and those without an event are skipped. The events are ordered
            // newest first before Distinct, which keeps the first occurrence, so the first entry
            // is the most recently dated event.
            var eventsInChamp = champTable.Scores.SelectMany(x => x.Scores).Where(x => x.Event != null).OrderByDescending(s => s.Event.Date).Select(x => x.Event).Distinct().ToList();
            var event_ = eventsInChamp.FirstOrDefault();
            Promoter promoter;
            if (event_ != null)
            {
                promoter = event_.Promoter;
            }
            else
            {
                promoter = _nhSession.Query<Promoter>().Where(p => p.IsDefaultPromoter).FirstOrDefault();
                if (promoter == null)
                {
                    throw new Exception("No default promoter found");
                }
            }

            // ToDictionary throws if two entries share an Id, so each event must appear only once
            // after Distinct.
            var eventCodesById = eventsInChamp.ToDictionary(e => e.Id, e=>e.ResultsEventCode);
            
            var uploadModel = new ChampTableJsonBuilder(promoter.ResultsSiteId, new[] {champTable}, eventCodesById)
                .CreateJson(true);

            var uploadTask = _resultApiClient.UploadChampTable(promoter, uploadModel);
            // Execute waits on the upload task with a two-minute limit and then reads Result, so
            // the command stays synchronous for its caller.
            uploadTask.Wait(TimeSpan.FromMinutes(2));

            var result = uploadTask.Result;
            if (!result.Success)
            {
                return new UploadChampionshipTableArgs.Response
                {
                    Error = result.ErrorMessage,
                    Success = false
                };
            }

            return Success(new UploadChampionshipTableArgs.Response());
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
