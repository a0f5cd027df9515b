/*
 * Registers the add-penalty-scheme command, binding its argument and response contracts to
 * AddPenaltySchemeImpl and taking its command name from AddPenaltySchemeArgs.
 */
using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using NHibernate;
using NHibernate.Criterion;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Messages;

namespace ObriNoService.Command
{
    public class AddPenaltyScheme : CommandBase<
        AddPenaltySchemeArgs,
        AddPenaltySchemeArgs.Response,
        AddPenaltySchemeImpl
    >
    {
        public override string Name => AddPenaltySchemeArgs.Command;
    }
}
