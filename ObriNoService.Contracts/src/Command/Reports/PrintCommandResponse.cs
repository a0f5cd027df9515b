namespace ObriNoService.Contracts.Command.Reports
{
	/// <summary>
	/// A base class for all the printing command responses.
	/// </summary>
	/// <seealso cref="ObriNoService.Contracts.CommandResponseBase" />
	public abstract class PrintCommandResponse : CommandResponseBase
    {
		/// <summary>Gets or sets the generated report files.</summary>
		public ReportFile[] ReportFiles { get; set; }
	}
}
