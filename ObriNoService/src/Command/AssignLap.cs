/*
 * Names the assign-lap command, taking its name from AssignLapArgs.Command and binding its
 * argument and response types to AssignLapImpl through CommandBase's type arguments.
 */
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;

namespace ObriNoService.Command
{
    public class AssignLap : CommandBase<AssignLapArgs, AssignLapArgs.Response, AssignLapImpl>
    {
        public override string Name
        {
            get { return AssignLapArgs.Command; }
        }
    }
}
