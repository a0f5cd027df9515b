// Stand-in for the X2 SDK's data objects (MylapsSDK.Objects): passings, loops, devices and their
// status records, with the members the timing engine reads.
using System;

namespace MylapsSDK.Objects
{
    public enum TRANSPONDERTYPE
    {
        TRANSPONDERTYPE_HAFNIUM_A,
        TRANSPONDERTYPE_HAFNIUM_B,
        TRANSPONDERTYPE_BETA,
        TRANSPONDERTYPE_EIDS_STANDARD,
        TRANSPONDERTYPE_EIDS_NXT,
        TRANSPONDERTYPE_EIDS_NXT_A,
        TRANSPONDERTYPE_EIDS_NXT_B,
        TRANSPONDERTYPE_EIDS_NXT_C,
        TRANSPONDERTYPE_EIDS_LATEST,
    }

    public enum PASSINGTRIGGERTYPE
    {
        FIRSTCONTACT,
    }

    public enum SYSTEMSETUPSPORT
    {
        SYSTEMSETUPSPORTCAR,
        SYSTEMSETUPSPORTBIKE,
        SYSTEMSETUPSPORTKARTING,
        SYSTEMSETUPSPORTRENTALKARTING,
        SYSTEMSETUPSPORTMOTORCROSS,
        SYSTEMSETUPSPORTSTOCKCARRACING,
        SYSTEMSETUPSPORTICESKATING,
        SYSTEMSETUPSPORTINLINESKATING,
        SYSTEMSETUPSPORTCYCLING,
        SYSTEMSETUPSPORTRUNNING,
    }

    public enum SYSTEMSETUPMODE
    {
        SYSTEMSETUPMODEMAIN,
        SYSTEMSETUPMODEBACKUP,
        SYSTEMSETUPMODESLAVE,
        SYSTEMSETUPMODEMIRROR,
        SYSTEMSETUPMODEREPLAYER,
        SYSTEMSETUPMODEOFFLINE,
    }

    public class Passing
    {
        public uint ID { get; set; }
        public uint LoopID { get; set; }
        public uint TransponderID { get; set; }
        public long UTCTime { get; set; }
        public DateTime UTCTimeAsDateTime { get; set; }
        public ushort Hits { get; set; }

        /// <summary>
        /// Each getter returns its type's default (0 or false) whatever the passing holds, where
        /// the SDK reads these from the received passing.
        /// </summary>
        public double GetStrength() => default;
        public int GetQuality() => default;
        public uint GetTransponderType() => default;
        public bool HasLowHitsWarning() => default;
        public bool HasLowStrengthWarning() => default;
        public bool IsLowBattery() => default;
        public bool IsDeviceResend() => default;
        public bool IsResend() => default;
    }

    public class PassingTrigger
    {
        public PASSINGTRIGGERTYPE Type { get; set; }
        public uint LoopID { get; set; }
        public uint TransponderID { get; set; }
        public long UTCTime { get; set; }

        public uint GetTransponderType() => default;
        public bool IsResend() => default;
    }

    public class IOEvent
    {
        public uint ID { get; set; }
        public long DeviceID { get; set; }
        public long UTCTime { get; set; }
        public DateTime UTCTimeAsDateTime { get; set; }

        public byte GetChannel() => default;
        public bool IsDeviceResend() => default;
        public bool IsResend() => default;
    }

    public class Loop
    {
        public uint ID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public uint TwoWayID { get; set; }
        public double Latitude0 { get; set; }
        public double Longitude0 { get; set; }
        public double Latitude1 { get; set; }
        public double Longitude1 { get; set; }
        public uint Order { get; set; }
        public int XPos { get; set; }
        public int YPos { get; set; }

        public bool IsOnline() => default;
        public bool IsSyncOk() => default;
        public bool IsNoiseHighError() => default;
        public bool HasActivity() => default;
        public bool HasDeviceErrors() => default;
        public bool HasDeviceWarnings() => default;
        public uint GetLoopTriggers() => default;
    }

    public class Device
    {
        public long ID { get; set; }
        public uint LoopID { get; set; }
        public uint ConnectionIP { get; set; }
        public ushort ConnectionPort { get; set; }
        public uint IPAddress { get; set; }

        public bool HasActivity() => default;
        public bool IsTempHighError() => default;
    }

    public class DeviceStatus
    {
        public long DeviceID { get; set; }
        public string MAC { get; set; }
        public long UTCTime { get; set; }
        public string Gps { get; set; }

        public byte GetSatellitesInUse() => default;
        public bool IsGpsOk() => default;
        public double GetVoltage() => default;
        public double GetTemperature() => default;
    }

    public class LoopStatus
    {
        public uint LoopID { get; set; }
        public long UTCTime { get; set; }

        public double GetNoiseTranx() => default;
        public double GetNoiseTwoway() => default;
        public double GetNoiseChipx() => default;
    }

    public class LoopTrigger
    {
        public uint ID { get; set; }
        public uint LoopID { get; set; }
        public uint TriggerID { get; set; }
        public long UTCTime { get; set; }
        public DateTime UTCTimeAsDateTime { get; set; }

        public double GetStrength() => default;
        public bool HasLowStrengthWarning() => default;
        public double GetTemperature() => default;
    }

    public class SystemSetup
    {
        public uint ID { get; set; }
        public string Description { get; set; }
        public byte Mode { get; set; }
        public string TimezoneID { get; set; }
        public byte SyncPulseInput { get; set; }
        public byte MasterConnectionState { get; set; }

        public byte GetSport() => default;
        public bool IsReplayerActive() => default;
        public bool IsCurrent() => default;
        public bool IsMasterConnected() => default;
    }
}
