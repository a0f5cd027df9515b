/*
 * Wraps a serial port: open defaults to 9600 baud, 8 data bits and one stop bit; data is sent as
 * bytes or text and read as bytes, and state changes are streamed.
 */
using System;
using System.IO.Ports;

namespace RaceManagement.Timing.Engine.Interface
{
    public interface ISerialPort: IDisposable
    {
        IObservable<string> StateChanged { get; }
        bool IsOpen { get; }
        void Open(string portNumber, int baudRate = 9600, int dataBits = 8, StopBits stopBits = StopBits.One);
        void Close();
        bool Send(byte[] data, int offset, int length);
        bool Send(string msg);

        byte[] Read();
    }
}
