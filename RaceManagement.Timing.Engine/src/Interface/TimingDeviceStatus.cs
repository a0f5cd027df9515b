/*
 * Read-only snapshot of a timing device's reported condition: noise, loop quality, GPS lock and
 * sync, satellite count, temperatures, voltage, running state, whether a stop/start is needed and
 * any loop warning. It holds the same readings as DecoderInfo without the device or a connection
 * flag, all fixed by the constructor.
 */
namespace RaceManagement.Timing.Engine.Interface
{
    public class TimingDeviceStatus
    {
        /// <summary>
        /// Shared placeholder for no status: every nullable reading null, quality None, all flags
        /// false and the warning an empty string rather than null.
        /// </summary>
        public static readonly TimingDeviceStatus Empty = new TimingDeviceStatus(null, LoopQuality.None, false, false,
            null, null, null, null, false, false, false, "");

        public TimingDeviceStatus(double? noise, LoopQuality quality, bool gpsLocked, bool gpsSynced,
            int? satsInUse, double? temp, double? voltage, double? trackTemp, bool running, bool requiresStopStart,
            bool hasLoopWarning, string loopWarning)
        {
            Noise = noise;
            Quality = quality;
            GpsLocked = gpsLocked;
            GpsSynced = gpsSynced;
            SatellitesInUse = satsInUse;
            Temperature = temp;
            Voltage = voltage;
            TrackTemperature = trackTemp;
            Running = running;
            RequiresStartStop = requiresStopStart;
            HasLoopWarning = hasLoopWarning;
            LoopWarning = loopWarning;
        }

        public double? Noise { get; }
        public bool HasLoopWarning { get; }
        public string LoopWarning { get; }
        public LoopQuality Quality { get; }
        public bool GpsLocked { get; }
        public bool GpsSynced { get; }
        public int? SatellitesInUse { get; }
        public double? Temperature { get; }
        public double? Voltage { get; }
        public double? TrackTemperature { get; }
        public bool Running { get; }
        public bool RequiresStartStop { get; }
    }
}
