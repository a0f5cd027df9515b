/*
 * Registers a competitor by name with a set of booked sessions on an event, all within one
 * NHibernate transaction. When the event has no championship yet, a race class with code "AD" is
 * reused or created, and a dummy championship on that class is attached to the event. This
 * guarantees the competitor a championship and a race class. After the commit, one
 * ArriveAndDriveBooking per booked session goes out in a single ArriveAndDriveRegReceived
 * notification, and the response returns the new event competitor's id.
 */
using System;
using ObriNoService.Contracts;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using RaceManagement.Core;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Championships;
using NHibernate;
using System.Linq;
using ObriNo.Core;
using ObriNo.Core.Model;

namespace ObriNoService.Command
{
    /// <summary>
    /// Command to register a competitor to arrive and drive
    /// </summary>
    public class RegisterArriveAndDrive : CommandBase<RegisterArriveAndDriveArgs, RegisterArriveAndDriveArgs.Response, RegisterArriveAndDriveImpl>
    {
        public override string Name => RegisterArriveAndDriveArgs.Command;
    }

    /// <summary>
    /// Implement RegisterArriveAndDrive
    /// </summary>
    public class RegisterArriveAndDriveImpl : CommandImplBase<RegisterArriveAndDriveArgs, RegisterArriveAndDriveArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        /// <summary>
        /// Constructor
        /// </summary>
        public RegisterArriveAndDriveImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override RegisterArriveAndDriveArgs.Response Execute(RegisterArriveAndDriveArgs args)
        {
            // Assigned inside the transaction and read after it, to build both the notification
            // and the response.
            EventCompetitor newCompetitor;

            using (var tx = _nhSession.BeginTransactionEx())
            {
                var evt = _nhSession.Get<Event>(args.EventId);

                if (evt == null)
                {
                    throw new Exception($"Event '{args.EventId}' not found");
                }

                // Only the first championship is used, whatever else the event holds.
                var championship = evt.Championships.FirstOrDefault();

                if (championship == null) // get or create dummy rclass and championship
                {
                    // The class is looked up by code, so repeated registrations on
                    // championship-less events reuse one class instead of creating another each
                    // time.
                    var rClass = _nhSession.QueryOver<RaceClass>()
                        .Where(c => c.Code == "AD").SingleOrDefault();

                    if (rClass == null)
                    {
                        rClass = new RaceClass
                        {
                            Code = "AD",
                            Name = "Arrive and drive",
                            AllowPersonalTx = false,
                            IsChampionshipClass = false,
                            IsMsaClass = false,
                            TimingPrecision = TimeStamp.Precision.Thousandths,
                            Archived = true
                        };

                        // Saved before the dummy championship, which references it.
                        _nhSession.Save(rClass);
                    }

                    championship = Championship.CreateDummy(rClass);
                    _nhSession.Save(championship);

                    evt.AddChampionships(new[] { championship });
                }
                var competitor = new Competitor
                {
                    Name = args.CompetitorName,
                    Championship = championship,
                    RaceClass = championship.RaceClass
                };

                _nhSession.Save(competitor);

                newCompetitor = evt.AddCompetitor(competitor, null);

                newCompetitor.Booking = new EventCompetitorBooking
                {
                    BookingType = BookingType.Competitor,
                    Sessions = args.Sessions.Select(s =>
                    {
                        SessionDuration.TryParse(s.SessionDuration, out var duration);
                        return new BookedSession
                        {
                            StartTime = evt.Date.Add(s.StartTime),
                            Duration = duration,
                            Started = false
                        };
                    }).ToList()
                };

                _nhSession.Save(newCompetitor);

                tx.Commit();
            }

            // Built after Commit, so the booking id and competitor id are read from the saved
            // entities. The result has one row per booked session.
            var bookings = newCompetitor.Booking.Sessions.Select(s => new ArriveAndDriveBooking
                {
                    BookingId = newCompetitor.Booking.Id,
                    CompetitorId = newCompetitor.Id,
                    CompetitorName = newCompetitor.Name,
                    Duration = s.Duration.EditValue,
                    StartTime = s.StartTime
                }).ToArray();

            // Sent outside the transaction block, so listeners hear about the registration only
            // after the commit has run.
            _messenger.Send(new ArriveAndDriveRegReceived {Bookings = bookings});

            return Success(new RegisterArriveAndDriveArgs.Response { EventCompetitorId = newCompetitor.Id });
        }
    }
}
