namespace ObriNoService.Contracts.Command.Reports
{
	using System;

	/// <summary>
	/// Prints out the circuit safety checks report.
	/// </summary>
	public class PrintCircuitSafetyChecksArgs : PrintCommandArgsBase<PrintCircuitSafetyChecksArgs.Response>
    {
		/// <summary>
		/// Gets the command identifier.
		/// </summary>
		public static readonly string Command = "PRTCTCSFTYCHK";

		/// <summary>Gets or sets the first day of the date range to print for.</summary>
		public DateTime? FromDate { get; set; }

		/// <summary>Gets or sets the last day of the date range to print for.</summary>
		public DateTime? ToDate { get; set; }

        /// <summary>Initialises a new instance of the <see cref="PrintCircuitSafetyChecksArgs" /> class.</summary>
        public PrintCircuitSafetyChecksArgs()
        {
        }

        /// <summary>Contains all the information returned in response to a call on the <see cref="PrintCircuitSafetyChecksArgs"/> command.</summary>
        public class Response : PrintCommandResponse
        {
            /// <summary>Gets the command identifier of the command that issued this response.</summary>
            public override string CommandId
            {
                // Paired with PRTCTCSFTYCHK. FromDate and ToDate are nullable, so either end of
                // the date range may be left open; the response reports the identifier only.
                get { return PrintCircuitSafetyChecksArgs.Command; }
            }
        }
	}
}
