/*
 * Declares the update-display-settings command. Its name comes from the argument contract, and its
 * work is done by UpdateDisplaySettingsImpl.
 */
using ObriNoService.Contracts.Command.Displays;
using ObriNoService.Contracts.Dto;
using ObriNoService.Displays;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model.Display;
using RaceManagement.Timing.Engine;
using System.Transactions;

namespace ObriNoService.Command.Displays
{
	public class UpdateDisplaySettings : CommandBase<UpdateDisplaySettingsArgs, UpdateDisplaySettingsArgs.Response, UpdateDisplaySettingsImpl>
	{
		public override string Name => UpdateDisplaySettingsArgs.Command;
	}
}
