/*
 * Read-only snapshot of one timing device's condition: connection, noise, loop quality, GPS lock
 * and sync, satellites, temperatures, voltage, running state, stop/start need and any loop
 * warning. It carries the same readings as TimingDeviceStatus plus the device itself and a
 * Connected flag. The constructor takes shorter parameter names (satsInUse, temp, trackTemp,
 * requiresStopStart) and stores each in the matching longer-named property without validation;
 * nullable readings allow a value to be absent.
 */
namespace RaceManagement.Timing.Engine.Interface
{
    public class DecoderInfo
    {
        public DecoderInfo(ITimingDevice timingDevice, bool connected, double? noise, LoopQuality quality,
            bool gpsLocked, bool gpsSynced, int? satsInUse, double? temp, double? voltage, double? trackTemp,
            bool running, bool requiresStopStart, bool hasLoopWarning, string loopWarning)
        {
            TimingDevice = timingDevice;
            Connected = connected;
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

        public ITimingDevice TimingDevice { get; }
        public bool Connected { get; }
        public double? Noise { get; }
        public LoopQuality Quality { get; }
        public bool GpsLocked { get; }
        public bool GpsSynced { get; }
        public int? SatellitesInUse { get; }
        public double? Temperature { get; }
        public double? Voltage { get; }
        public double? TrackTemperature { get; }
        public bool Running { get; }
        public bool RequiresStartStop { get; }
        public bool HasLoopWarning { get; }
        public string LoopWarning { get; }
    }
}
