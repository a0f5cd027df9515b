/*
 * Replaces the list of driver names for one race competitor. For the timing engine's current race,
 * the names are passed to the engine joined with " / ". For example, "A" and "B" become "A / B".
 * For any other session, the stored Drivers list is replaced in a transaction and a
 * TeamDriversChanged message is sent.
 */
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Timing.Engine;
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core;

namespace ObriNoService.Command
{
    public class SetTeamDriver: CommandBase<SetTeamDriverArgs, SetTeamDriverArgs.Response, SetTeamDriverImpl>
    {
        public override string Name => SetTeamDriverArgs.Command;
    }

    public class SetTeamDriverImpl: CommandImplBase<SetTeamDriverArgs, SetTeamDriverArgs.Response>
    {
        private readonly ITimingEngine _timingEngine;
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public SetTeamDriverImpl(ITimingEngine timingEngine, ISession nhSession, IMessenger messenger)
        {
            _timingEngine = timingEngine;
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override SetTeamDriverArgs.Response Execute(SetTeamDriverArgs args)
        {
            if (_timingEngine.Race != null && _timingEngine.Race.Id == args.SessionId)
            {
                // On this path nothing is stored or sent by this command itself.
                _timingEngine.SetTeamDriver(args.RaceCompetitorId, string.Join(" / ", args.DriverNames));
            }
            else
            {
                using (var transaction = _nhSession.BeginTransactionEx())
                {
                    var raceCompetitor = _nhSession.Get<RaceCompetitor>(args.RaceCompetitorId);

                    if (raceCompetitor == null)
                    {
                        throw new Exception($"RaceCompetitor {args.RaceCompetitorId} not found");
                    }

                    // Whether or not the list existed before, it ends up holding exactly the
                    // requested names in the requested order.
                    if (raceCompetitor.Drivers == null)
                    {
                        raceCompetitor.Drivers = new List<string>();
                    }
                    else
                    {
                        raceCompetitor.Drivers.Clear();
                    }

                    raceCompetitor.Drivers.AddRange(args.DriverNames);

                    transaction.Commit();

                    // Sent after the commit, with the names copied into an array.
                    _messenger.Send(new TeamDriversChanged
                    {
                        SessionId = args.SessionId,
                        RaceCompetitorId = raceCompetitor.Id,
                        Drivers = raceCompetitor.Drivers.ToArray()
                    });
                }
            }

            return Success(new SetTeamDriverArgs.Response());
        }

        /// <summary>
        /// The injected session is disposed together with the command.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
