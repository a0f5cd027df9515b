/*
 * Builds the decoder settings response from the stored loops, the external photocell record and
 * the timing settings. Simulator loops are excluded and one default loop is picked. That loop's
 * decoder type decides which extra fields are filled: tag server credentials, a time sync mode, or
 * connection details read from a Chronelec settings file. The timing settings are loaded before
 * any value is read from them.
 */
using ObriNoService.Command;
using ObriNoService.Contracts.Command.Decoder;
using ObriNoService.Contracts.Dto.Decoder;
using ObriNoService.Extensions;
using System.Linq;
using NHibernate.Linq;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Timing.Engine.Model;
using RaceManagement.Timing.Engine.Interface.Chronelec;

namespace ObriNoService.Command.Decoder
{
    public class GetDecoderSettings : CommandBase<GetDecoderSettingsArgs, GetDecoderSettingsArgs.Response, GetDecoderSettingsImpl>
    {
        public override string Name => GetDecoderSettingsArgs.Command;
    }

    public class GetDecoderSettingsImpl : CommandImplBase<GetDecoderSettingsArgs, GetDecoderSettingsArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;
        private readonly ITimingSettings _timingSettings;

        public GetDecoderSettingsImpl(
            IReadOnlySession nhSession,
            ITimingSettings timingSettings)
            : base()
        {
            _nhSession = nhSession;
            _timingSettings = timingSettings;
        }

        public override GetDecoderSettingsArgs.Response Execute(GetDecoderSettingsArgs args)
        {
            // The decoder is eager-fetched with each loop, and loops flagged as simulators are
            // filtered out in the query.
            var allLoops = _nhSession.Query<RaceManagement.Core.Model.Loop>()
                .Fetch(l => l.Decoder)
                .Where(l => !l.IsSimulator)
                .ToList();
            var externalPhotocell = _nhSession.Get<RaceManagement.Core.Model.Photocell>(RaceManagement.Core.Model.Photocell.ID);

            // The default loop is the first finish loop. Failing that, it is the first enabled
            // loop that has a decoder, and failing that, the first loop at all. With no
            // non-simulator loops it is null.
            var defLoop = allLoops.FirstOrDefault(l => l.IsFinish) ??
                          allLoops.FirstOrDefault(l => (!l.Disabled) && (l.Decoder != null)) ??
                          allLoops.FirstOrDefault();

            // With no loops, the response carries only NotAssigned and an empty loop list. The
            // threshold and photocell fields stay unset, and the timing settings are never loaded.
            if (defLoop == null)
            {
                return Success(new GetDecoderSettingsArgs.Response
                {
                    DecoderType = ObriNo.Core.Enums.DecoderType.NotAssigned,
                    Loops = new LoopSettingsInfo[0],
                });
            }

            // A default loop without a decoder also reports NotAssigned, which matches no case in
            // the switch below.
            var decoderType = (defLoop.Decoder?.DecoderType) ?? ObriNo.Core.Enums.DecoderType.NotAssigned;

            var ret = new GetDecoderSettingsArgs.Response
            {
                DecoderType = decoderType,
                Loops = allLoops.Select(l => l.ToLoopSettingsInfo()).ToArray()
            };

            // Called before any of the setting reads below.
            _timingSettings.Load();

            // The stored long value is narrowed to int by an explicit cast.
            ret.PhotocellMatchThreshold = (int)_timingSettings.PhotocellMatchThreshold.LongValue;
            // With no stored photocell record, the response still gets photocell settings, with
            // type None and no connection details.
            ret.ExternalPhotocellSettings = externalPhotocell != null ? new ExternalPhotocellSettings
            {
                Type = externalPhotocell.Type,
                ConnectionType = externalPhotocell.ConnectionType,
                ConnectionString = externalPhotocell.ConnectionString,
                AutoStartClockOnPhotocellStart = _timingSettings.AutoStartFromPhotocell
            } : new ExternalPhotocellSettings { Type = ObriNo.Core.Enums.ExternalPhotocellType.None };

            // Decoder types with no case here, NotAssigned included, return only the loop,
            // threshold and photocell fields.
            switch (decoderType)
            {
                case ObriNo.Core.Enums.DecoderType.SolexLx4:
                    ret.ServerAddress = _timingSettings[ObriNo.Core.Enums.TimingSettingKey.TagServerAddress];
                    ret.Username = _timingSettings[ObriNo.Core.Enums.TimingSettingKey.TagServerUsername];
                    ret.Password = _timingSettings[ObriNo.Core.Enums.TimingSettingKey.TagServerPassword];
                    break;
                case ObriNo.Core.Enums.DecoderType.Chronelec:
                    // An unparsable or missing stored value falls back to Hardware.
                    ret.TimeSyncMode = System.Enum.TryParse<TimeSyncModeInfo>(_timingSettings[ObriNo.Core.Enums.TimingSettingKey.DecoderTimeSyncMode], out TimeSyncModeInfo result)
                        ? result
                        : TimeSyncModeInfo.Hardware;
                    break;
                case ObriNo.Core.Enums.DecoderType.PrivenexTagLinkCAN:
                    ret.TimeSyncMode = TimeSyncModeInfo.Hardware;
                    break;
                case ObriNo.Core.Enums.DecoderType.ChronelecSerial2:
                case ObriNo.Core.Enums.DecoderType.ChronelecEthernet2:
                    // The serial and Ethernet variants both read the same settings file from the
                    // app data folder.
                    var commonSettings = RaceManagement.Timing.Engine.Interface.Chronelec.ChronelecSettings.Load(ObriNo.Core.Infrastructure.PrivenexFolders.GetAppDataPath(RaceManagement.Timing.Engine.Model.ChronelecNetworkConfig.CHRONELEC_DATA_FILE));

                    // When the file gives no settings, a fresh object is used whose connection
                    // type follows the decoder type: serial for ChronelecSerial2, udp for
                    // ChronelecEthernet2.
                    if (commonSettings == null)
                    {
                        commonSettings = new ChronelecSettings {
                            ConnectionType = decoderType == ObriNo.Core.Enums.DecoderType.ChronelecSerial2 ? "serial" : "udp"
                        };
                    }

                    // For udp, the address is IpAddress and Port joined by a colon. Any other
                    // connection type reports the COM port instead.
                    ret.ServerAddress = commonSettings.ConnectionType == "udp" ? $"{commonSettings.IpAddress}:{commonSettings.Port}" : commonSettings.ComPort;
                    ret.TimeSyncMode = commonSettings.TimeSyncMode;
                    ret.DisableAck = commonSettings.DisableAck;
                    break;
            }

            return Success(ret);
        }
    }
}
