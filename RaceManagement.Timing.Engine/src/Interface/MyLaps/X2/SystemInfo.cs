using System;
using MylapsSDK;
using MylapsSDK.Objects;
using MylapsSDKLibrary = MylapsSDK.MylapsSDKLibrary;
using Newtonsoft.Json;

namespace RaceManagement.Timing.Engine.Interface.MyLaps.X2
{
    /// <summary>
    /// Carries one timing system's setup as raw values and turns the Sport, Mode and
    /// MasterConnectionState bytes into display text on each read. It does this by casting each
    /// byte to an SDK enum and switching on it, so the text is always derived from the current byte
    /// and never stored.
    /// </summary>
    public class SystemInfo
    {
        /// <summary>
        /// Leaves every property at its default: zero for the id and bytes, null for the strings
        /// and false for the flags. Because of that, the three text properties read the byte zero
        /// until a value is set.
        /// </summary>
        public SystemInfo()
        {
        }

        public uint Id { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// This is the raw value behind SportVal, kept as a byte rather than as the SDK enum type.
        /// </summary>
        public byte Sport { get; set; }

        /// <summary>
        /// The cast to SYSTEMSETUPSPORT accepts any byte, including values with no named member.
        /// Only the ten listed members get a label.
        /// </summary>
        public string SportVal
        {
            get
            {
                switch ((SYSTEMSETUPSPORT)Sport)
                {
                    case SYSTEMSETUPSPORT.SYSTEMSETUPSPORTCAR:
                        return "Car racing";
                    case SYSTEMSETUPSPORT.SYSTEMSETUPSPORTBIKE:
                        return "Bike racing";
                    case SYSTEMSETUPSPORT.SYSTEMSETUPSPORTKARTING:
                        return "Karting";
                    case SYSTEMSETUPSPORT.SYSTEMSETUPSPORTRENTALKARTING:
                        return "Rental karting";
                    case SYSTEMSETUPSPORT.SYSTEMSETUPSPORTMOTORCROSS:
                        return "Motorcross";
                    case SYSTEMSETUPSPORT.SYSTEMSETUPSPORTSTOCKCARRACING:
                        return "Stock car racing";
                    case SYSTEMSETUPSPORT.SYSTEMSETUPSPORTICESKATING:
                        return "Ice skating";
                    case SYSTEMSETUPSPORT.SYSTEMSETUPSPORTINLINESKATING:
                        return "Inline skating";
                    case SYSTEMSETUPSPORT.SYSTEMSETUPSPORTCYCLING:
                        return "Cycling";
                    case SYSTEMSETUPSPORT.SYSTEMSETUPSPORTRUNNING:
                        return "Running";
                }

                // This is reached by any byte that matches none of the cases above, including any
                // enum member the switch does not list. For example, a byte with no matching
                // member returns "Unknown" rather than throwing.
                return "Unknown";
            }
        }

        public bool IsReplayerActive { get; set; }

        public bool IsCurrent { get; set; }

        public bool IsMasterConnected { get; set; }

        /// <summary>
        /// This is the raw value behind ModeVal, read through SYSTEMSETUPMODE. Only six members are
        /// mapped to a label.
        /// </summary>
        public byte Mode { get; set; }

        public string ModeVal
        {
            get
            {
                switch ((SYSTEMSETUPMODE) Mode)
                {
                    case SYSTEMSETUPMODE.SYSTEMSETUPMODEMAIN:
                        return "Main";
                    case SYSTEMSETUPMODE.SYSTEMSETUPMODEBACKUP:
                        return "Backup";
                    case SYSTEMSETUPMODE.SYSTEMSETUPMODESLAVE:
                        return "Slave";
                    case SYSTEMSETUPMODE.SYSTEMSETUPMODEMIRROR:
                        return "Mirror";
                    case SYSTEMSETUPMODE.SYSTEMSETUPMODEREPLAYER:
                        return "Replayer";
                    case SYSTEMSETUPMODE.SYSTEMSETUPMODEOFFLINE:
                        return "Offline";
                }

                // This is the fallback for any Mode byte outside the six cases above.
                return "Unknown";
            }
        }

        public string TimezoneId { get; set; }

        public byte SyncPulseInput { get; set; }

        /// <summary>
        /// This is the raw value behind MasterConnectionStateVal, read through the SDK's
        /// CONNECTIONSTATE enum.
        /// </summary>
        public byte MasterConnectionState { get; set; }

        public string MasterConnectionStateVal
        {
            get
            {
                switch ((MylapsSDKLibrary.CONNECTIONSTATE) MasterConnectionState)
                {
                    case MylapsSDKLibrary.CONNECTIONSTATE.CONNECTIONSTATEINITIAL:
                        return "Initial";

                    case MylapsSDKLibrary.CONNECTIONSTATE.CONNECTIONSTATECONNECTING:
                        return "Trying to connect";

                    case MylapsSDKLibrary.CONNECTIONSTATE.CONNECTIONSTATECONNECTFAILED:
                        return "Connect failed";

                    case MylapsSDKLibrary.CONNECTIONSTATE.CONNECTIONSTATEAUTHENTICATING:
                        return "Trying to authenticate";

                    case MylapsSDKLibrary.CONNECTIONSTATE.CONNECTIONSTATEAUTHENTICATIONFAILED:
                        return "Authentication failed";

                    case MylapsSDKLibrary.CONNECTIONSTATE.CONNECTIONSTATESTREAMING:
                        return "Streaming";

                    case MylapsSDKLibrary.CONNECTIONSTATE.CONNECTIONSTATESTOPPEDSTREAMING:
                        return "Stopped streaming";

                    case MylapsSDKLibrary.CONNECTIONSTATE.CONNECTIONSTATEAUTORECONNECT:
                        return "Auto reconnect";

                    case MylapsSDKLibrary.CONNECTIONSTATE.CONNECTIONSTATEFORCEDISCONNECT:
                        return "Force disconnect";
                }

                // This is returned when the byte matches none of the nine connection states
                // handled above.
                return "Unknown";
            }
        }
    }
    /// <summary>
    /// Holds a sync method, a synced flag and a server UTC time, all fixed at construction because
    /// the properties have no setters. A default instance has the enum's zero value, false and
    /// DateTime's zero value.
    /// </summary>
    public struct SystemTimeSyncStatus
    {
        /// <summary>
        /// Calling this() zero-initialises the struct first, which lets the getter-only
        /// auto-properties be assigned in the body under struct definite-assignment rules.
        /// </summary>
        public SystemTimeSyncStatus(MylapsSDKLibrary.SYNCMETHOD syncSource, bool isSyncd, DateTime serverUtcTime) : this()
        {
            SyncSource = syncSource;
            IsSyncd = isSyncd;
            ServerUtcTime = serverUtcTime;
        }

        public MylapsSDKLibrary.SYNCMETHOD SyncSource { get; }

        public bool IsSyncd { get; }

        /// <summary>
        /// This is stored exactly as passed in. The constructor does not check or convert the
        /// DateTime Kind.
        /// </summary>
        public DateTime ServerUtcTime { get; }
    }

}
