/*
 * Loads one event from the promoter's external event source and adds local track, class,
 * championship and default data before returning it as import details. Execute reads the promoter
 * in a short transaction of its own, then calls the import client and blocks for up to 60 seconds
 * waiting for the result. It looks up the track by code, falling back to name. For MotorsportEvot
 * promoters it reads the stored import defaults. It attaches a matching race class, and a
 * championship when exactly one fits, to each imported class. The NHibernate session passed in is
 * disposed in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ObriNoService.Contracts;
using ObriNoService.Contracts.Command.Import;
using ObriNoService.Contracts.Dto.Import;
using ObriNoService.Extensions;
using ObriNoService.Integrations.Import;
using ObriNoService.Queries;
using NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Championships;

namespace ObriNoService.Command.Import
{
    public class LoadEventImpl : CommandImplBase<LoadEventArgs, LoadEventArgs.Response>
    {
        private readonly IImportClient _importClient;
        private readonly ISession _nhSession;
        public LoadEventImpl(ISession nhSession, IImportClient importClient)
        {
            _nhSession = nhSession;
            _importClient = importClient;
        }

        public override LoadEventArgs.Response Execute(LoadEventArgs args)
        {
            Promoter owner;
            // The promoter lookup commits before the remote call, so no transaction is held open
            // during the wait of up to 60 seconds.
            using (var tx = _nhSession.BeginTransactionEx())
            {
                owner = _nhSession.Get<Promoter>(args.PromoterId);
                if (owner == null)
                {
                    throw new Exception($"Promoter {args.PromoterId} not found");
                }
                tx.Commit();
            }

            // A promoter with no event source configured is rejected before any remote request is
            // made.
            if (owner.EventSource == ObriNo.Core.Enums.EventSource.None)
            {
                throw new Exception($"EventSource not set on promoter {owner.Id}");
            }

            var eventTask = _importClient.LoadEvent(owner, args.ExternalEventId, args.EventDate);
            var timeout = Task.Delay(TimeSpan.FromSeconds(60));
            // WaitAny returns as soon as either task finishes. If the delay wins, the load task is
            // left running and a TimeoutException is thrown. A faulted load counts as completed,
            // so its exception surfaces when Result is read below.
            Task.WaitAny(eventTask, timeout);
            if (!eventTask.IsCompleted)
            {
                throw new TimeoutException($"Timed out loading event {args.ExternalEventId} from source {owner.EventSource}");
            }

            var eventDetails = eventTask.Result;

            var track = TryLoadTrack(eventDetails.TrackCode, eventDetails.TrackName);

            // Stored defaults are only applied to MotorsportEvot events; every other source gets null.
            var defaultInfo = owner.EventSource == ObriNo.Core.Enums.EventSource.MotorsportEvot 
                              ? ImportDefaultsQueries.LoadImportDefaults(_nhSession) 
                              : default(ImportDefaultInfo);

            // When ClassGroups is null, no class matching happens and the event is returned with
            // only track and defaults resolved.
            if (eventDetails.ClassGroups != null)
            {
                foreach (var grp in eventDetails.ClassGroups)
                {
                    foreach (var c in grp.Classes)
                    {
                        // Only the first non-archived class with the imported code is used; with
                        // no match, RaceClass and ChampionshipId are left as they were.
                        var raceCls =
                            _nhSession.QueryOver<RaceClass>().Where(cls => cls.Code == c.ClassCode && cls.Archived == false).Take(1).SingleOrDefault();
                        if (raceCls != null)
                        {
                            c.ClassName = c.ClassName;
                            c.RaceClass = raceCls;
                            // A championship is assigned only when exactly one non-archived,
                            // listed championship exists for the class; zero or several leave
                            // ChampionshipId untouched.
                            var championship = _nhSession.QueryOver<Championship>().Where(cha => cha.RaceClass.Id == raceCls.Id && cha.Archived == false && cha.ShowInList == true).List();
                            if (championship.Count == 1)
                            {
                                c.ChampionshipId = championship.First().Id;
                            }
                        }
                    }
                }
            }

            // The class entries were changed in place above, so the conversion sees the matched
            // classes and championships.
            return Success(new LoadEventArgs.Response
            {
                Event = eventDetails.ToImportEventDetailsInfo(track, defaultInfo)
            });
        }

        /// <summary>
        /// Returns the first track with a matching code, else the first with a matching name, else
        /// null; a blank code or name skips that lookup. For example, if code "X" finds nothing but
        /// name "Y" matches, the "Y" track is returned.
        /// </summary>
        private Track TryLoadTrack(string trackCode, string trackName)
        {
            Track track = null;
            if (!string.IsNullOrWhiteSpace(trackCode))
            {
                track = _nhSession.QueryOver<Track>().Where(t => t.Code == trackCode).Take(1).SingleOrDefault();
            }

            if (track == null && !string.IsNullOrWhiteSpace(trackName))
            {
                track = _nhSession.QueryOver<Track>().Where(t => t.Name == trackName).Take(1).SingleOrDefault();
            }

            return track;
        }

        /// <summary>
        /// Disposes the injected session before the base cleanup.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
