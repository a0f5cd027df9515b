/*
 * Declares the command entry for updating promoter official roles, reporting
 * UpdatePromoterOfficialRolesArgs.Command as its name and naming UpdatePromoterOfficialRolesImpl
 * as its implementation.
 */
using ObriNo.Core;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using RaceManagement.Core.Extensions;
using NHibernate;
using NHibernate.Linq;

namespace ObriNoService.Command;

public class UpdatePromoterOfficialRoles : CommandBase<UpdatePromoterOfficialRolesArgs, UpdatePromoterOfficialRolesArgs.Response, UpdatePromoterOfficialRolesImpl>
{
  public override string Name => UpdatePromoterOfficialRolesArgs.Command;
}
