/*
 * Registers the clear-allocated-karts command under the name from its contract, binding its
 * argument and response types to ClearAllocatedKartsImpl as the implementation type.
 */
using NHibernate;
using NHibernate.Transform;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Timing.Engine.Model;
using RaceManagement.Timing.Engine.Notification;
using ObriNoService.Contracts.Command;
using System.Reactive.Linq;
using ObriNoService.Contracts.Notification;

namespace ObriNoService.Command
{
    public class ClearAllocatedKarts : CommandBase<ClearAllocatedKartsArgs, ClearAllocatedKartsArgs.Response, ClearAllocatedKartsImpl>
    {
        public override string Name => ClearAllocatedKartsArgs.Command;
    }
}
