using ObriNo.Core.Model;

namespace RaceManagement.Timing.Engine.Interface.Chronelec
{
    /// <summary>
    /// One status reply of a Chronelec decoder: its own clock, the clock with the software time
    /// offset applied, and the four signal readings of the status line.
    /// </summary>
    public class ChronelecDecoderStatus
    {
        public ChronelecDecoderStatus(string channel, RawTimeStamp decoderTime, RawTimeStamp timestamp,
            short hitRssi, short prewarnRssi, short trueSignal, short signalPower)
        {
            Channel = channel;
            DecoderTime = decoderTime;
            Timestamp = timestamp;
            HitRssi = hitRssi;
            PrewarnRssi = prewarnRssi;
            TrueSignal = trueSignal;
            SignalPower = signalPower;
        }

        public string Channel { get; }
        public RawTimeStamp DecoderTime { get; }
        public RawTimeStamp Timestamp { get; }
        public short HitRssi { get; }
        public short PrewarnRssi { get; }
        public short TrueSignal { get; }
        public short SignalPower { get; }
    }
}
