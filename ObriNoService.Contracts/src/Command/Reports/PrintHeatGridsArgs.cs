namespace ObriNoService.Contracts.Command.Reports
{
	using ObriNoService.Contracts.Dto;

	/// <summary>
	/// Prints the grid for a selection of heat sessions.
	/// </summary>
    public class PrintHeatGridsArgs : PrintCommandArgsBase<PrintHeatGridsArgs.Response>
    {
		/// <summary>
		/// Gets the command identifier.
		/// </summary>
		public static readonly string Command = "PRTHTGRDS";

		/// <summary>Gets or sets the event that should be reported.</summary>
		/// <note>Either an EventID or GroupId has to be set.</note>
		public int EventId { get; set; }

		/// <summary>Gets or sets the group that should be reported.</summary>
		public int? GroupId { get; set; }

		/// <summary>Gets or sets a value indicating whether to print all the heats for all groups or only print the allocated competitors (for an Open Competition event).</summary>
		public bool PrintAllHeats { get; set; }

		/// <summary>Gets or sets the session grids to print.</summary>
		public HeatGridInfo[] SessionGrids { get; set; }

		/// <summary>Gets or sets a value indicating whether or not to print one page per class heat or to condense down onto a single page.</summary>
		public bool PrintPagePerClass { get; set; }

		/// <summary>
		/// Sent alongside PrintAllHeats and PrintPagePerClass; it is a separate flag, so all three
		/// can be set together.
		/// </summary>
		public bool PrintFullGrids { get; set; }

		/// <summary>Initialises a new instance of the <see cref="PrintHeatGridsArgs"/> class.</summary>
		public PrintHeatGridsArgs()
		{
		}

		/// <summary>Contains all the information returned in response to a call on the <see cref="PrintHeatGridsArgs"/> command.</summary>
		public class Response : PrintCommandResponse
        {
            /// <summary>Gets the command identifier of the command that issued this response.</summary>
            public override string CommandId
            {
                // Paired with PRTHTGRDS. EventId is an int while GroupId is nullable, so a request
                // by group alone still sends an EventId, normally zero.
                get { return PrintHeatGridsArgs.Command; }
            }
        }
    }
}
