namespace ObriNoService.Contracts.Command.Reports
{
	/// <summary>
	/// Represents the printer options for how a report should be printed out.
	/// </summary>
    public class PrintOption
    {
		/// <summary>Gets or sets the name of the printer to send the report to.</summary>
		public string PrinterName { get; set; }

		/// <summary>Gets or sets the number of copies to print on that printer.</summary>
		public int NumberOfCopies { get; set; }
    }
}
