namespace ObriNoService.Contracts.Command.Reports
{
	/// <summary>
	/// The base arguments for all command that print out files and send them to printers.
	/// </summary>
	/// <typeparam name="TResponse">The type of the response generate by an implementor.</typeparam>
	public class PrintCommandArgsBase<TResponse> : CommandArgsBase<TResponse>
        where TResponse : PrintCommandResponse
    {
        /// <summary>Gets or sets what the command should do with the produced report.</summary>
        public ReportOutput Output { get; set; }

        /// <summary>Gets or sets the printers to output the reports to, if the output is set to send the reports to printers.</summary>
        public PrintOption[] PrinterOptions { get; set; }
    }
}
