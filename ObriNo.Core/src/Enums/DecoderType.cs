using System.ComponentModel;

namespace ObriNo.Core.Enums
{
    /// <summary>
    /// Kind of decoder a loop is read from. A type without a description is not offered in the
    /// decoder settings.
    /// </summary>
    public enum DecoderType
    {
        NotAssigned = 0,
        /// <summary>
        /// MyLaps X2.
        /// </summary>
        [Description("MyLaps X2")]
        X2 = 1,

        /// <summary>
        /// MyLaps TranX on a serial port.
        /// </summary>
        [Description("MyLaps TranX (serial)")]
        Tranx2 = 2,

        /// <summary>
        /// MyLaps TranX over TCP (port 5100).
        /// </summary>
        [Description("MyLaps TranX")]
        Tranx2Tcp = 3,

        /// <summary>
        /// MyLaps TranX Pro over TCP (port 5403).
        /// </summary>
        [Description("MyLaps TranX Pro")]
        Tranx3 = 4,

        /// <summary>
        /// Chronelec with time sync from the loop.
        /// </summary>
        Chronelec = 5,

        /// <summary>
        /// Chronelec on a serial port.
        /// </summary>
        [Description("Chronelec (serial)")]
        ChronelecSerial2 = 6,

        /// <summary>
        /// Chronelec over UDP.
        /// </summary>
        [Description("Chronelec (UDP)")]
        ChronelecEthernet2 = 7,

        [Description("LapSnapper")]
        LapSnapper = 8,
        /// <summary>
        /// Read through a server that needs an address, user name and password.
        /// </summary>
        SolexLx4 = 9,

        PrivenexTagLinkCAN = 10
    }
}
