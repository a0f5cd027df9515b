/*
 * Looks up one session through a read-only NHibernate session and returns its weather status
 * converted to the contract's weather info. GetSessionWeather names the command and binds it to
 * GetSessionWeatherImpl, which keeps no state beyond the injected session.
 */
namespace ObriNoService.Command
{
    using System;
    using ObriNoService.Contracts.Command;
    using ObriNoService.Extensions;
    using RaceManagement.Core.Data.NHibernate;
    using RaceManagement.Core.Model;

    public class GetSessionWeather
        : CommandBase<GetSessionWeatherArgs, GetSessionWeatherArgs.Response, GetSessionWeatherImpl>
    {
        public override string Name => GetSessionWeatherArgs.Command;
    }

    public class GetSessionWeatherImpl : CommandImplBase<GetSessionWeatherArgs, GetSessionWeatherArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;


        public GetSessionWeatherImpl(IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }


        public override GetSessionWeatherArgs.Response Execute(GetSessionWeatherArgs args)
        {
            int sessionId = args.SessionId;

            Session ses = _nhSession.Get<Session>(sessionId);

            // A missing session ends in an ArgumentException rather than an empty response, so
            // callers get either the weather of an existing session or an error.
            if (ses == null)
            {
                throw new ArgumentException($"Session {sessionId} not found");
            }

            var weatherInfo = ses.WeatherStatus.ToWeatherStatusInfo();

            return Success(new GetSessionWeatherArgs.Response
            {
                Weather = weatherInfo,
            });
        }


        public override void Dispose()
        {
            _nhSession.Dispose();

            base.Dispose();
        }
    }
}
