/*
 * Binds the resynchronize-displays command name to an implementation that gives the calling
 * WebSocket connection to the timing engine subscriptions, so current display state is pushed to
 * that connection, and then reports success.
 */
using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using NHibernate;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Penalties;
using RaceManagement.Timing.Engine;
using SuperSocket.WebSocket;

namespace ObriNoService.Command
{
    public class ResynchronizeDisplays : CommandBase<ResynchronizeDisplaysArgs, ResynchronizeDisplaysArgs.Response, ResynchronizeDisplaysImpl>
    {
        public override string Name => ResynchronizeDisplaysArgs.Command;
    }

    /// <summary>
    /// Resends current timing state to the displays of the calling socket connection.
    /// </summary>
    public class ResynchronizeDisplaysImpl : CommandImplBase<ResynchronizeDisplaysArgs, ResynchronizeDisplaysArgs.Response>
    {
        private readonly ITimingEngineSubscriptions _timingEngineSubscriptions;
        /// <summary>
        /// The connection this command instance is built for; it is the only target of the resync.
        /// </summary>
        private readonly WebSocketSession _session;

        public ResynchronizeDisplaysImpl(ITimingEngineSubscriptions timingEngineSubscriptions, WebSocketSession session)
        {
            _timingEngineSubscriptions = timingEngineSubscriptions;
            _session = session;
        }

        /// <summary>
        /// The args are not read; only the stored connection is passed on.
        /// </summary>
        public override ResynchronizeDisplaysArgs.Response Execute(ResynchronizeDisplaysArgs args)
        {
            // Only the requesting connection's session is passed, so others are not resynced by
            // this call.
            _timingEngineSubscriptions.NotifyDisplays(_session);
            
            // Success is returned once NotifyDisplays returns; any exception it throws leaves
            // Execute without a response.
            return Success(new ResynchronizeDisplaysArgs.Response());
        }
    }
}
