/*
 * Returns every kart component as contract info objects. The impl reads all KartComponent rows
 * through its read-only session, maps each one with ToKartComponentInfo, and wraps the array in a
 * success response. The command class binds the args, response and impl types and takes its name
 * from the contract's Command constant.
 */
using System.Linq;
using ObriNoService.Extensions;

namespace ObriNoService.Command.Maintenance
{
    public class GetKartComponents : CommandBase<Contracts.Command.Maintenance.GetKartComponentsArgs, Contracts.Command.Maintenance.GetKartComponentsArgs.Response, GetKartComponentsImpl>
    {
        public override string Name => Contracts.Command.Maintenance.GetKartComponentsArgs.Command;
    }
    
    public class GetKartComponentsImpl : CommandImplBase<Contracts.Command.Maintenance.GetKartComponentsArgs, Contracts.Command.Maintenance.GetKartComponentsArgs.Response>
    {
        
        /// <summary>
        /// The impl holds this session and disposes it in Dispose.
        /// </summary>
        private readonly RaceManagement.Core.Data.NHibernate.IReadOnlySession     _nhSession;

        public GetKartComponentsImpl(RaceManagement.Core.Data.NHibernate.IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override Contracts.Command.Maintenance.GetKartComponentsArgs.Response Execute(Contracts.Command.Maintenance.GetKartComponentsArgs args)
        {
            
            // There is no filter or paging, so every component row is loaded; an empty table gives
            // an empty Components array.
            var componentInfos = _nhSession
                .QueryOver<RaceManagement.Core.Model.Maintenance.KartComponent>()
                .List()
                .Select(t => t.ToKartComponentInfo())
                .ToArray();

            return Success(new Contracts.Command.Maintenance.GetKartComponentsArgs.Response
            {
                Components = componentInfos
            });

        }

        public override void Dispose()
        {
            // The session is released before the base class disposes.
            _nhSession.Dispose();
            base.Dispose();
        }

    }
    
    
    
    
    
}
