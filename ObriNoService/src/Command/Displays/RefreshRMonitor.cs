/*
 * Asks the injected RMonitor server to refresh, then returns an empty success response. The
 * command class only supplies the name, and the Impl class does the work.
 */
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Displays.RMonitor;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Timing.Engine;
using System.Net.NetworkInformation;
using System.Transactions;

namespace ObriNoService.Command.Displays
{
	public class RefreshRMonitor : CommandBase<RefreshRMonitorArgs, RefreshRMonitorArgs.Response, RefreshRMonitorImpl>
	{
		public override string Name => RefreshRMonitorArgs.Command;
	}

	public class RefreshRMonitorImpl : CommandImplBase<RefreshRMonitorArgs, RefreshRMonitorArgs.Response>
	{
		private readonly RmonitorServer _rmonitorServer;

		public RefreshRMonitorImpl(RmonitorServer rmonitorServer)
		{
			_rmonitorServer = rmonitorServer;
		}

		public override RefreshRMonitorArgs.Response Execute(RefreshRMonitorArgs args)
		{
			// Any exception from Refresh propagates instead of a success response.
			_rmonitorServer.Refresh();
			return Success(new());
		}
	}
}
