/*
 * Reads every saved TimingSetting through a read-only NHibernate session and returns each one as a
 * key/value DTO, along with a first-run flag. GetAllSettings binds the command name to
 * GetAllSettingsImpl, whose Execute does the work and whose Dispose releases the session.
 */
using System.Linq;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;

namespace ObriNoService.Command
{
    using System;

    using ObriNo.Core.Enums;
    using Contracts.Command;
    using Extensions;

    public class GetAllSettings : CommandBase<GetAllSettingsArgs, GetAllSettingsArgs.Response, GetAllSettingsImpl>
    {
        public override string Name => GetAllSettingsArgs.Command;
    }

    public class GetAllSettingsImpl : CommandImplBase<GetAllSettingsArgs, GetAllSettingsArgs.Response>
	{
        private readonly IReadOnlySession _nhSession;
        public GetAllSettingsImpl(IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override GetAllSettingsArgs.Response Execute(GetAllSettingsArgs args)
		{
		    // The list is loaded once with ToList so that the same rows feed both the projection
		    // and the IsFirstRun check. IsFirstRun is true only when IsLocal holds and no row for
		    // TimingEngineId has a non-empty value.
		    var savedSettings = _nhSession.Query<TimingSetting>().ToList();
            return Success(new GetAllSettingsArgs.Response
            {
                Settings = savedSettings.Select(s =>
                {
                    // Id is converted to a TimingSettingKey by way of its string form.
                    var key = (TimingSettingKey) Enum.Parse(typeof(TimingSettingKey), s.Id.ToString());
                    return new Contracts.Dto.TimingSettingInfo { Key = key, Value = s.Value };
                }).ToArray(),
                IsFirstRun = IsLocal && !savedSettings.Any(s => s.Id == TimingSettingKey.TimingEngineId && !string.IsNullOrEmpty(s.Value))
            });
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
