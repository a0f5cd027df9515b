/*
 * Serial speeds whose values equal the baud rate itself, so casting B9600 to int gives 9600; None
 * is zero.
 */
namespace RaceManagement.Timing.Engine.LedSynergy
{
    public enum BaudRate
    {
        None = 0,
        B2400 = 2400,
        B4800 = 4800,
        B9600 = 9600,
        B19200 = 19200,
        B38400 = 38400,
        B57600 = 57600,
        B115200 = 115200
    }
}
