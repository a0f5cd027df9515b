/*
 * Registers the add-classes-to-event command name and binds it to AddClassesToEventImpl, which
 * carries out the command.
 */
using ObriNo.Core;
using ObriNo.Core.Data;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using NHibernate;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;

namespace ObriNoService.Command;

public class AddClassesToEvent : CommandBase<AddClassesToEventArgs, AddClassesToEventArgs.Response, AddClassesToEventImpl>
{
	public override string Name => AddClassesToEventArgs.Command;
}
