/*
 * Declares the merge-competitor command, binding MergeCompetitorArgs and its Response to
 * MergeCompetitorImpl as type arguments.
 */
using ObriNo.Core;
using ObriNo.Core.Extensions;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using NHibernate;
using NHibernate.Linq;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using Renci.SshNet.Security;
using RaceManagement.Exports;

namespace ObriNoService.Command
{
	public class MergeCompetitor : CommandBase<MergeCompetitorArgs, MergeCompetitorArgs.Response, MergeCompetitorImpl>
	{
		/// <summary>
		/// Returns the contract's Command constant as this command's name.
		/// </summary>
		public override string Name
		{
			get { return MergeCompetitorArgs.Command; }
		}
	}
}
