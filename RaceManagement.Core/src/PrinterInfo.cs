using RaceManagement.Core.Model;

namespace RaceManagement.Core
{
    /// <summary>
    /// A printer a finished report goes to, and how many copies it gets.
    /// </summary>
    public class PrinterInfo
    {
        public Printer Printer { get; set; }
        public int NumberOfCopies { get; set; }
    }
}
