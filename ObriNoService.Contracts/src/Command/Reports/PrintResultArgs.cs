namespace ObriNoService.Contracts.Command.Reports
{
	using ObriNoService.Contracts.Dto;

	/// <summary>
	/// Prints a set of session results.
	/// </summary>
	public class PrintResultArgs : PrintCommandArgsBase<PrintResultArgs.Response>
    {
		/// <summary>
		/// Gets the command identifier.
		/// </summary>
		public static readonly string Command = "PRTSESRES";

		/// <summary>Gets or sets a collection of session identifiers to restrict results to.</summary>
		public int[] SessionIds { get; set; }

		/// <summary>Gets or sets a value indicating whether to print full detail. Can be quite large if printing a lot of competitors.</summary>
		public bool IncludeLaptimes { get; set; }

		/// <summary>Gets or sets a value indicating whether to ignore any adjustments when generating your result.</summary>
		public bool IgnoreAdjustments { get; set; }

		/// <summary>Gets or sets a collection of filters to restrict results to specific classifications of competitors.</summary>
		/// <remarks>If not specified then all competitor will print.</remarks>
		public ClassFilterInfo[] ClassFilter { get; set; }

		/// <summary>Gets or sets a value indicating whether to force on or off the print per page feature.</summary>
		/// <remarks>If not specified then the client settings value is used.</remarks>
		public bool? SeparateResultByClass { get; set; }

		/// <summary>Initialises a new instance of the <see cref="PrintResultArgs" /> class.</summary>
		public PrintResultArgs()
        {
        }

        /// <summary>Contains all the information returned in response to a call on the <see cref="PrintResultArgs"/> command.</summary>
        public class Response : PrintCommandResponse
        {
            /// <summary>Gets the command identifier of the command that issued this response.</summary>
            public override string CommandId
            {
                // Paired with PRTSESRES. SeparateResultByClass is nullable so that leaving it null
                // defers to the client setting, while true or false overrides that setting.
                get { return PrintResultArgs.Command; }
            }
        }
	}
}
