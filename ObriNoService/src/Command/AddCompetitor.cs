/*
 * Ties the add-competitor command's name, taken from AddCompetitorArgs.Command, to its argument,
 * response and AddCompetitorImpl types.
 */
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using ObriNo.Core;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using NHibernate;

namespace ObriNoService.Command
{
	public class AddCompetitor : CommandBase<AddCompetitorArgs, AddCompetitorArgs.Response, AddCompetitorImpl>
	{
		public override string Name => AddCompetitorArgs.Command;
	}
}
