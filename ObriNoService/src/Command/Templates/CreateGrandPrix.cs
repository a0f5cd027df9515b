/*
 * Declares the grand-prix command by pairing its argument type, response type and implementing
 * class through CommandBase. The only member it adds itself is the command name.
 */
using NHibernate;
using NHibernate.Criterion;

using ObriNo.Core;
using ObriNo.Core.Data;
using ObriNo.Core.Infrastructure.Logging;
using RaceManagement.Core.Builders;
using ObriNo.Core.Model;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Championships;
using RaceManagement.Core.Model.Grids;
using RaceManagement.Core.Model.SessionTypes;
using RaceManagement.Core.Model.Tiebreaks;
using RaceManagement.Timing.Engine.Model;

using static ObriNoService.Builders.TemplatedSessionBuilder;
using ObriNoService.Contracts;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Queries;

using RaceManagement.Core.Extensions;
using RaceManagement.Core;

using static RaceManagement.Core.Extensions.NHibernateExtensions;
using ObriNoService.Contracts.Dto.Import;
using ObriNoService.Contracts.Notification;

namespace ObriNoService.Command.Templates {
    public class CreateGrandPrix : CommandBase<CreateGrandPrixArgs, CreateGrandPrixArgs.Response, CreateGrandPrixImpl> {
        /// <summary>
        /// Returns the constant defined on CreateGrandPrixArgs, so the command's name is kept with
        /// its argument type.
        /// </summary>
        public override string Name => CreateGrandPrixArgs.Command;
    }
}
