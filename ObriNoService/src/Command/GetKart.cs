/*
 * Declares the kart lookup command, binding GetKartArgs and its response to the GetKartImpl
 * handler under the command's name.
 */
using ObriNoService.Contracts.Command;
using ObriNoService.Extensions;

using Castle.Core;

using NHibernate;

using RaceManagement.Core.Model.Maintenance;

namespace ObriNoService.Command
{
	public class GetKart : CommandBase<GetKartArgs, GetKartArgs.Response, GetKartImpl>
	{
		public override string Name => GetKartArgs.Command;
	}
}
