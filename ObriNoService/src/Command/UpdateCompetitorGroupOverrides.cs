/*
 * Applies number-colour and transponder-map overrides to the competitor groups of one event that
 * share a championship's race class, then broadcasts EventNumbercolourOverridesChanged. The event
 * is fetched by id, and the championship must be one of that event's championships. Otherwise an
 * exception is thrown before any group changes. Each group keeps an override only where the
 * requested value differs from the class default, so picking the default colour clears the
 * override.
 */
using System;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using ObriNo.Core;
using ObriNo.Core.Data;
using NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using System.Linq;
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Command
{
    public class UpdateCompetitorGroupOverrides : CommandBase<
            UpdateCompetitorGroupOverridesArgs,
            UpdateCompetitorGroupOverridesArgs.Response,
            UpdateCompetitorGroupOverridesImpl>
    {
        public override string Name => UpdateCompetitorGroupOverridesArgs.Command;
    }

    public class UpdateCompetitorGroupOverridesImpl :
        CommandImplBase<UpdateCompetitorGroupOverridesArgs, UpdateCompetitorGroupOverridesArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public UpdateCompetitorGroupOverridesImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override UpdateCompetitorGroupOverridesArgs.Response Execute(UpdateCompetitorGroupOverridesArgs args)
        {
            using (var tx = _nhSession.BeginTransactionEx())
            {
                var @event = _nhSession.Get<Event>(args.EventId);
                if (@event is null)
                {
                    throw new Exception($"Event {args.EventId} not found");
                }

                // The championship is searched only among this event's championships, so a valid
                // id that belongs to another event still throws.
                var championship = @event.Championships.FirstOrDefault(c => c.Id == args.ChampionshipId);
                if (championship is null)
                {
                    throw new Exception($"Championship {args.ChampionshipId} not found");
                }

                var cls = championship.RaceClass;

                // Groups are matched by the id of the championship's race class. Groups of other
                // classes in the event are left untouched.
                foreach (var g in @event.Groups.Where(g => g.RaceClass.Id == cls.Id))
                {
                    // For example, with a class background of "Yellow", a requested "Yellow"
                    // stores null and a requested "Red" stores "Red". The same rule applies to the
                    // other three colours.
                    g.NumberBgColourOverride = args.NumberBgColourOverride == cls.NumberBgColour ? null : args.NumberBgColourOverride;
                    g.NumberFgColourOverride = args.NumberFgColourOverride == cls.NumberFgColour ? null : args.NumberFgColourOverride;
                    g.NoviceNumberBgColourOverride = args.NoviceNumberBgColourOverride == cls.NoviceNumberBgColour ? null : args.NoviceNumberBgColourOverride;
                    g.NoviceNumberFgColourOverride = args.NoviceNumberFgColourOverride == cls.NoviceNumberFgColour ? null : args.NoviceNumberFgColourOverride;
                    // The transponder map is enabled for a group only when both the event setting
                    // and the request enable it.
                    g.UseTxMap = @event.UseTransponderMap && args.UseTransponderMap;

                    // The group's subclass overrides are replaced as a whole. A requested subclass
                    // is kept only when its code exists in the group's class and its background or
                    // foreground colour differs. Unknown codes and unchanged colours are dropped,
                    // so an empty request clears every subclass override.
                    g.SubClassOverrides = args.SubClasses
                        .Where(sc =>
                        {
                            var existingSubclass = g.RaceClass.SubClasses.FirstOrDefault(x => x.Code == sc.Code);
                        
                            return existingSubclass is not null &&
                                   (existingSubclass.NumberBgColour != sc.NumberBgColour ||
                                    existingSubclass.NumberFgColour != sc.NumberFgColour);
                        })
                        .Select(sc => new SubClass
                        {
                            Code = sc.Code,
                            NumberBgColour = sc.NumberBgColour,
                            NumberFgColour = sc.NumberFgColour,
                        }).ToArray();
                }


                tx.Commit();
            }
            
            // One notification is sent per call, even when no group matched the class.
            _messenger.Send(new EventNumbercolourOverridesChanged()
            {
                EventId = args.EventId,
                ChampionshipId = args.ChampionshipId,
            });

            return Success(new UpdateCompetitorGroupOverridesArgs.Response());
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
