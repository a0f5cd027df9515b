/*
 * Sets a session's weather, air temperature and track condition. When the timing engine's current
 * race is that session, the status is handed to the engine. Otherwise the stored session is
 * loaded, updated and committed, and a SessionWeatherChanged message is sent. An unknown id only
 * fails on the stored path.
 */
using System;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Command
{
	public class SetSessionWeather : CommandBase<SetSessionWeatherArgs, SetSessionWeatherArgs.Response, SetSessionWeatherImpl>
	{
		public override string Name => SetSessionWeatherArgs.Command;
	}
    
	public class SetSessionWeatherImpl : CommandImplBase<SetSessionWeatherArgs, SetSessionWeatherArgs.Response>
	{
		private readonly ITimingEngine _timingEngine;
		private readonly NHibernate.ISession _nhSession;
		private readonly ObriNo.Core.IMessenger _messenger;

		public SetSessionWeatherImpl(ITimingEngine timingEngine, NHibernate.ISession nhSession, ObriNo.Core.IMessenger messenger)
		{
			_timingEngine = timingEngine;
			_nhSession = nhSession;
			_messenger = messenger;
		}
        
		public override SetSessionWeatherArgs.Response Execute(SetSessionWeatherArgs args)
		{
			var ws = new WeatherStatus
			{
				Weather = args.Weather.Weather,
				Temperature = args.Weather.AirTemp,
				TrackCondition = args.Weather.TrackCondition
			};
			// Race is checked for null first, because no race may be loaded in the engine.
			if (_timingEngine.Race != null && _timingEngine.Race.Id == args.SessionId)
			{
				// This branch writes nothing to the database and sends no message from this
				// method; the engine receives the status.
				_timingEngine.UpdateWeatherStatus(ws);
			}
			else
			{
				using (var tx = _nhSession.BeginTransactionEx())
				{
					var session = _nhSession.Get<RaceManagement.Core.Model.Session>(args.SessionId);
					if (session == null)
					{
						throw new Exception($"Session {args.SessionId} not found");
					}
					session.WeatherStatus = ws;
					tx.Commit();
					// The message is built from the stored status after Commit, so it reflects
					// what was saved.
					_messenger.Send(new SessionWeatherChanged{SessionId = args.SessionId, WeatherStatus = session.WeatherStatus.ToWeatherStatusInfo()});
				}
			}
			return Success(new SetSessionWeatherArgs.Response());
		}
        
		public override void Dispose()
		{
			// The NHibernate session is disposed even when only the engine path ran.
			_nhSession.Dispose();
			base.Dispose();
		}
	}
}
