/*
 * Creates an arrive-and-drive event inside one NHibernate transaction. It picks a promoter,
 * configures an EventBuilder from the request arguments, and attaches a dummy championship when
 * transponder maps exist. It then builds the event and saves its competitors and the event itself
 * before committing. Only after the transaction block closes does it send an EventAdded
 * notification and return the new event id. The thin command class pairs the command name with
 * this implementation.
 */
using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using ObriNo.Reports;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using RaceManagement.Core.Builders;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Championships;
using System;
using System.Linq;
using ISession = NHibernate.ISession;

namespace ObriNoService.Command.Templates
{
    public class CreateArriveAndDrive : CommandBase<CreateArriveAndDriveArgs, CreateArriveAndDriveArgs.Response, CreateArriveAndDriveImpl>
    {
        public override string Name { get; } = CreateArriveAndDriveArgs.Command;
    }

    public class CreateArriveAndDriveImpl : CommandImplBase<CreateArriveAndDriveArgs, CreateArriveAndDriveArgs.Response>
    {
        private readonly IMessenger _messenger;
        private readonly ISession _nhSession;

        public CreateArriveAndDriveImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override CreateArriveAndDriveArgs.Response Execute(CreateArriveAndDriveArgs args)
        {
            int eventId;
            DateTime eventTime;

            using (var tx = _nhSession.BeginTransactionEx())
            {
                // Sorting the boolean descending puts the default promoter first, and ties fall
                // back to the lowest Id. If no promoter rows exist, SingleOrDefault yields null
                // and that null is passed to the builder.
                var promoter = _nhSession.QueryOver<Promoter>()
                    .OrderBy(p => p.IsDefaultPromoter).Desc.ThenBy(p => p.Id).Asc
                    .Take(1).SingleOrDefault();
                var builder = new EventBuilder()
                    .WithDate(args.StartTime.Date)
                    .WithStartTime(args.StartTime)
                    .WithPromoter(promoter)
                    .WithTrack(_nhSession.Load<Track>(args.TrackId))
                    .WithName($"{args.StartTime:dd-MMM-yyyy} Arrive and Drive @ {args.StartTime:HH:mm}")
                    .WithKartAssignment(args.KartAssignmentType)
                    .AsArriveAndDrive(args.RunSeparateSessions, args.DelayBetweenSessions, args.HideCompetitorsAfter)
                    .AutoPrintResults(args.PrintResult)
                    .AutoPrintLaptimes(args.PrintLaptimes)
                    .WithAllCompetitorsSignedOn();
                if (args.NumberDisplayMode != null)
                {
                    // The display mode is applied only when the nullable argument has a value;
                    // otherwise the builder keeps its own setting.
                    builder.WithNumberDisplayMode((NumberDisplayMode)args.NumberDisplayMode);
                }
                if (args.PublishToWeb)
                {
                    builder.PublishResultsToWeb();
                }

                // A single transponder map row anywhere in the database is enough to switch the
                // event into transponder-map mode.
                if (_nhSession.QueryOver<TransponderMap>().RowCount() > 0)
                {
                    // If there are any transponders, create a dummy championship and set up class
                    builder.WithTransponderMap();
                    var classToUse = _nhSession.Get<RaceClass>(args.ClassId);
                    if (classToUse == null)
                    {
                        // Throwing here leaves the using block before Commit, so nothing from this
                        // call is committed.
                        throw new Exception("Class must be selected when using transponder map");
                    }
                    var championship = Championship.CreateDummy(classToUse);
                    // The championship is saved before the event so the event refers to an already
                    // persisted entity.
                    _nhSession.Save(championship);
                    builder.WithChampionship(championship);
                }

                // An unparseable duration string is silently ignored and the builder's default run
                // duration stays in place.
                if (SessionDuration.TryParse(args.DefaultRunDuration, out var sessionDuration))
                {
                    builder.WithDefaultRunDuration(sessionDuration);
                }

                var @event = builder.Build();
                foreach (var eventCompetitor in @event.EventCompetitors)
                {
                    // We need to do these separately,
                    // https://stackoverflow.com/questions/9508116/how-to-use-cascade-in-nhibernate
                    _nhSession.Save(eventCompetitor.Competitor);
                    _nhSession.Save(eventCompetitor);
                }
                _nhSession.Save(@event);

                // Default results code to the event id
                if (@event.PublishResultsToWeb && string.IsNullOrWhiteSpace(@event.ResultsEventCode))
                {
                    // The event Id is only assigned by Save, so the results code can be filled in
                    // only afterwards, which then needs an explicit Update.
                    @event.ResultsEventCode = @event.Id.ToString();
                    _nhSession.Update(@event);
                }

                tx.Commit();
                // The values are copied out so they stay available after the transaction scope
                // ends. The notification below then fires only once the commit has succeeded.
                eventId = @event.Id;
                eventTime = @event.Date;
            }

            _messenger.Send(new EventAdded
            {
                EventId = eventId,
                EventDate = eventTime
            });
            return Success(new CreateArriveAndDriveArgs.Response
            {
                NewEventId = eventId
            });
        }

        public override void Dispose()
        {
            // The implementation closes the session it was given, so the session must not be
            // reused after this object is disposed.
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
