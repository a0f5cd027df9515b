/*
 * Declares the endurance-template command, which only supplies its Name from
 * CreateEnduranceArgs.Command. It pairs the argument and response types with CreateEnduranceImpl
 * through the CommandBase generic parameters.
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
using ISession = NHibernate.ISession;

namespace ObriNoService.Command.Templates
{
    public class CreateEndurance : CommandBase<CreateEnduranceArgs, CreateEnduranceArgs.Response, CreateEnduranceImpl>
    {
        public override string Name { get; } = CreateEnduranceArgs.Command;
    }
}
