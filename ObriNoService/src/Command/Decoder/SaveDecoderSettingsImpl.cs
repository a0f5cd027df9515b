/*
 * Saves the decoder and timing loop configuration. Inside one NHibernate transaction it creates or
 * updates a decoder and a loop for each incoming loop setting. It then reloads every non-simulator
 * loop with its decoder and creates or updates the single external photocell row. After commit it
 * reloads the timing settings and applies the photocell threshold and auto-start flag. Settings
 * specific to the decoder type go either through the timing settings or into a chronelec.dat file
 * in the app data folder. Timing devices are reinitialized only after all of this, and the
 * reloaded loops are returned.
 */
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Enums;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.Model;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Command.Decoder;
using ObriNoService.Contracts.Dto.Decoder;
using ObriNoService.Extensions;
using NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Timing.Engine.Interface;
using RaceManagement.Timing.Engine.Interface.Chronelec;
using RaceManagement.Timing.Engine.Model;

namespace ObriNoService.Command.Decoder;

public class SaveDecoderSettingsImpl : CommandImplBase<SaveDecoderSettingsArgs, SaveDecoderSettingsArgs.Response>
{
    private readonly ISession _nhSession;
    private readonly ITimingSettings _timingSettings;
    private readonly ITimingDevices _timingDevices;

    public SaveDecoderSettingsImpl(ISession nhSession, ITimingSettings timingSettings, ITimingDevices timingDevices)
    {
        _nhSession = nhSession;
        _timingSettings = timingSettings;
        _timingDevices = timingDevices;
    }

    public override SaveDecoderSettingsArgs.Response Execute(SaveDecoderSettingsArgs args)
    {
        // One decoder type from the request is applied to every decoder touched below, new or
        // existing.
        var decoderType = args.DecoderType;

        IList<RaceManagement.Core.Model.Loop> loops;

        using (var transaction = _nhSession.BeginTransactionEx())
        {
            foreach (var loopSetting in args.Loops)
            {
                RaceManagement.Core.Model.Decoder decoder = null;
                // A decoder id of zero or less means a new decoder. A positive id that Get cannot
                // find also falls through to creating one.
                if (loopSetting.DecoderId > 0)
                {
                    decoder = _nhSession.Get<RaceManagement.Core.Model.Decoder>(loopSetting.DecoderId);
                }

                if (decoder == null)
                {
                    decoder = new RaceManagement.Core.Model.Decoder
                    {
                        DecoderType = decoderType,
                        ConnectionDetails = loopSetting.DecoderConnectionDetails
                    };
                    // Saving attaches the new decoder to the session, so the loop built below can
                    // reference it within the same transaction.
                    _nhSession.Save(decoder);
                }
                else
                {
                    // The existing decoder was loaded through this session, so these changes rely
                    // on the session's change tracking rather than an explicit Update.
                    decoder.DecoderType = decoderType;
                    decoder.ConnectionDetails = loopSetting.DecoderConnectionDetails;
                }

                // Loops follow the same rule as decoders: an id of zero or less, or an id that is
                // not found, creates a new row.
                RaceManagement.Core.Model.Loop loop = null;
                if (loopSetting.LoopId > 0)
                {
                    loop = _nhSession.Get<RaceManagement.Core.Model.Loop>(loopSetting.LoopId);
                }

                if (loop == null)
                {
                    loop = new RaceManagement.Core.Model.Loop
                    {
                        LoopType = loopSetting.LoopType,
                        Decoder = decoder,
                        Sequence = loopSetting.Sequence,
                        Name = BuildName(loopSetting.LoopType, loopSetting.Sequence),
                        Disabled = loopSetting.Disabled,
                        Photocell1Channel = loopSetting.Photocell1Channel,
                        Photocell2Channel = loopSetting.Photocell2Channel,
                        ManTriggerChannel = loopSetting.ManTriggerChannel,
                        TimeSyncChannel = loopSetting.TimeSyncChannel
                    };
                    _nhSession.Save(loop);
                }
                else
                {
                    loop.LoopType = loopSetting.LoopType;
                    loop.Decoder = decoder;
                    loop.Sequence = loopSetting.Sequence;
                    // The name is rebuilt on every save, so it follows changes to the loop type or
                    // sequence.
                    loop.Name = BuildName(loopSetting.LoopType, loopSetting.Sequence);
                    loop.Disabled = loopSetting.Disabled;
                    loop.Photocell1Channel = loopSetting.Photocell1Channel;
                    loop.Photocell2Channel = loopSetting.Photocell2Channel;
                    loop.ManTriggerChannel = loopSetting.ManTriggerChannel;
                    loop.TimeSyncChannel = loopSetting.TimeSyncChannel;
                }
            }

            // The query runs inside the transaction after the upserts, so it sees them. Loops not
            // mentioned in the request are returned as well, and simulator loops are excluded. The
            // decoder is fetched eagerly with each loop for the response mapping.
            loops = _nhSession.QueryOver<RaceManagement.Core.Model.Loop>().Fetch(l => l.Decoder).Eager.Where(l => !l.IsSimulator).List();

            // Photocell settings are written in the same transaction, so they commit or roll back
            // together with the loops.
            SaveExternalPhotocellSettings(_nhSession, args.ExternalPhotocellSettings);

            transaction.Commit();
        }

        // Stored settings are loaded first, so the values assigned below overwrite the loaded
        // ones.
        _timingSettings.Load();
        _timingSettings.PhotocellMatchThreshold = new TimeStamp(args.PhotocellMatchThreshold);
        // When no photocell settings are sent, the auto-start flag keeps its loaded value.
        if (args.ExternalPhotocellSettings != null)
        {
            _timingSettings.AutoStartFromPhotocell = args.ExternalPhotocellSettings.AutoStartClockOnPhotocellStart;
        }

        // Decoder types without a case leave the type-specific settings untouched.
        switch (decoderType)
        {
            case DecoderType.SolexLx4:
                _timingSettings.UpdateSetting(TimingSettingKey.TagServerAddress, args.ServerAddress);
                _timingSettings.UpdateSetting(TimingSettingKey.TagServerUsername, args.Username);
                _timingSettings.UpdateSetting(TimingSettingKey.TagServerPassword, args.Password);
                break;
            case DecoderType.Chronelec:
                _timingSettings.UpdateSetting(TimingSettingKey.DecoderTimeSyncMode, args.TimeSyncMode.ToString());
                break;
            case DecoderType.X2:
                // For X2 the time sync mode is always stored as None, whatever the request says.
                _timingSettings.UpdateSetting(TimingSettingKey.DecoderTimeSyncMode, TimeSyncMode.None.ToString());
                break;
            case DecoderType.ChronelecSerial2:
                // For the serial variant the ServerAddress field carries the COM port name.
                ChronelecSettings.Save(
                    PrivenexFolders.GetAppDataPath("chronelec.dat"),
                    new ChronelecSettings
                    {
                        ConnectionType = "serial",
                        ComPort = args.ServerAddress,
                        TimeSyncMode = args.TimeSyncMode,
                        DisableAck = args.DisableAck
                    });
                break;
            case DecoderType.ChronelecEthernet2:
                // Split always returns at least one element, so ipParts[0] exists. For example,
                // "host:3000" gives "host" and port 3000, while "host" or "host:abc" falls back to
                // port 2008.
                var ipParts = args.ServerAddress.Split(':');
                var ipAddress = ipParts.Length > 0 ? ipParts[0] : string.Empty;
                var udpPort = ipParts.Length > 1 && int.TryParse(ipParts[1], out var p) ? p : 2008;
                ChronelecSettings.Save(
                    PrivenexFolders.GetAppDataPath("chronelec.dat"),
                    new ChronelecSettings
                    {
                        ConnectionType = "udp",
                        IpAddress = ipAddress,
                        Port = udpPort,
                        LocalPort = 2008,
                        TimeSyncMode = args.TimeSyncMode,
                        DisableAck = args.DisableAck
                    });
                break;
        }

        // The devices are rebuilt from the saved loops and settings.
        _timingDevices.Initialize();

        // The response is built from the loops queried inside the transaction, not from the
        // request.
        return Success(new SaveDecoderSettingsArgs.Response
        {
            Loops = loops.Select(l => l.ToLoopSettingsInfo()).ToArray()
        });
    }

    /// <summary>
    /// Creates or updates the photocell row with the fixed id 1. Null settings leave the row
    /// unchanged.
    /// </summary>
    private void SaveExternalPhotocellSettings(ISession nhSession, ExternalPhotocellSettings settings)
    {
        if (settings == null)
        {
            return;
        }

        var photocell = _nhSession.Get<RaceManagement.Core.Model.Photocell>(1);
        // Whether the row already existed is recorded before creating one, so the matching Save or
        // Update call is chosen below.
        var insert = photocell == null;
        if (photocell == null)
        {
            photocell = new RaceManagement.Core.Model.Photocell { Id = 1 };
        }

        photocell.Type = settings.Type;
        photocell.ConnectionType = settings.ConnectionType;
        // A null connection string is stored as an empty string.
        photocell.ConnectionString = settings.ConnectionString ?? "";

        if (insert)
        {
            _nhSession.Save(photocell);
        }
        else
        {
            _nhSession.Update(photocell);
        }
    }

    /// <summary>
    /// Builds the display name from the set flags, joined in a fixed order. For example,
    /// StartLine|FinishLine gives "Start/Finish", Sectors with sequence 2 gives "Sector 2",
    /// PitEntry alone gives "PIn", and no flags gives an empty string.
    /// </summary>
    private string BuildName(LoopType loopType, int seq)
    {
        var parts = new List<string>();
        if (loopType.HasFlag(LoopType.StartLine)) parts.Add("Start");
        if (loopType.HasFlag(LoopType.Sectors)) parts.Add($"Sector {seq}");
        if (loopType.HasFlag(LoopType.FinishLine)) parts.Add("Finish");
        // Show combined "Pit" when both pit entry and pit exit are set.
        if (loopType.HasFlag(LoopType.PitEntry) && loopType.HasFlag(LoopType.PitExit)) parts.Add("Pit");
        else if (loopType.HasFlag(LoopType.PitEntry)) parts.Add("PIn");
        else if (loopType.HasFlag(LoopType.PitExit)) parts.Add("POut");
        return string.Join("/", parts);
    }
}
