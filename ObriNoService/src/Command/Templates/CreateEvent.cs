/*
 * Exposes the create-event command by handing CreateEventArgs, its Response type and
 * CreateEventImpl to the generic CommandBase. The class adds nothing else of its own beyond the
 * command name.
 */
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using ObriNoService.Queries;
using RaceManagement.Core;
using ObriNo.Core;
using ObriNoService.Contracts.Dto.Import;
using NHibernate;
using NHibernate.Linq;
using RaceManagement.Core.Builders;
using RaceManagement.Core.Data;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Championships;
using RaceManagement.Core.Model.Grids;
using RaceManagement.Core.Model.SessionTypes;
using RaceManagement.Core.Model.Tiebreaks;
using RaceManagement.Timing.Engine;
using RaceManagement.Timing.Engine.Model;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Reports;
using ObriNoService.Integrations.Import;
using ObriNo.Core.Model;
using NHibernate.Criterion;


namespace ObriNoService.Command.Templates
{
    public class CreateEvent : CommandBase<CreateEventArgs, CreateEventArgs.Response, CreateEventImpl>
    {
        /// <summary>
        /// The name comes from the constant on CreateEventArgs, so the command is addressed by the
        /// same string the contract declares.
        /// </summary>
        public override string Name { get { return CreateEventArgs.Command; } }
    }
}
