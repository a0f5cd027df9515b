/*
 * Carries one two-way transponder message: the loop name, native message and transponder ids, time
 * stamp, message type and payload bytes, status, signal strength and timeout.
 */
using ObriNo.Core.Model;

namespace RaceManagement.Timing.Engine.Model
{
    public class TwoWayMessageNotification
    {
        public TwoWayMessageNotification(string loop, uint nativeMessageId, uint transponderId, RawTimeStamp timeStamp, ushort messageTypeId, byte[] messageData, TwoWayMessageStatus status, double signalStrength, int timeout)
        {
            Loop = loop;
            NativeMessageId = nativeMessageId;
            TransponderId = transponderId;
            TimeStamp = timeStamp;
            MessageTypeId = messageTypeId;
            MessageData = messageData;
            Status = status;
            SignalStrength = signalStrength;
            Timeout = timeout;
        }

        public uint NativeMessageId { get; private set; }
        
        public uint TransponderId { get; private set; }
        
        /// <summary>
        /// Unlike the other properties, TimeStamp can be reassigned after construction.
        /// </summary>
        public RawTimeStamp TimeStamp { get; set; }
        public ushort MessageTypeId { get; private set; }
        /// <summary>
        /// The array passed in is stored by reference, not copied.
        /// </summary>
        public byte[] MessageData { get; private set; }
        public TwoWayMessageStatus Status { get; private set; }
        public double SignalStrength { get; private set; }
        /// <summary>
        /// Here the loop is identified by a name string, not by a Loop object.
        /// </summary>
        public string Loop { get; private set; }
        
        public int Timeout { get; private set; }
    }
}
