/*
 * Registers the create-or-update heat grids command under the name defined by its argument
 * contract, binding that contract and its response type to CreateOrUpdateHeatGridsImpl.
 */
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using NHibernate;
using NHibernate.Criterion;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model;
using RaceManagement.Exports;
using ISession = NHibernate.ISession;

namespace ObriNoService.Command
{
	public class CreateOrUpdateHeatGrids : CommandBase<CreateOrUpdateHeatGridsArgs, CreateOrUpdateHeatGridsArgs.Response, CreateOrUpdateHeatGridsImpl>
	{
		/// <summary>
		/// The command is looked up by this contract constant, so changing it changes how callers
		/// reach the command.
		/// </summary>
		public override string Name => CreateOrUpdateHeatGridsArgs.Command;
	}
}
