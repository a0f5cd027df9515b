using System;

namespace ObriNoService.Displays
{
    /// <summary>
    /// A serial link to a display. Its state reads "disconnected", "connected" or "errored".
    /// </summary>
    public interface ISerialPort : IDisposable
    {
        IObservable<string> StateChanged { get; }

        string LastError { get; }

        void Open(string portNumber, int baud = 9600, int readTimeout = 2000);

        void Close();

        /// <summary>
        /// False when the port could not be opened.
        /// </summary>
        bool Send(byte[] data);

        bool Send(string message);

        byte[] Read();
    }
}
