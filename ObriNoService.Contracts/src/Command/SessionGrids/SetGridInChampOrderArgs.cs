namespace ObriNoService.Contracts.Command.SessionGrids
{
	using ObriNoService.Contracts.Dto;

	/// <summary>
	/// Sets a session grid in championship order.
	/// </summary>
	public class SetGridInChampOrderArgs : CommandArgsBase<SetGridInChampOrderArgs.Response>
	{
		/// <summary>
		/// Gets the command identifier.
		/// </summary>
		public static readonly string Command = "SETSESGRDINCHMPORDR";

		/// <summary>
		/// Identifies the session whose grid is placed in championship order.
		/// </summary>
		public int SessionId { get; set; }

		/// <summary>
		/// The current grid sent in with the request; the reordered grid comes back in the
		/// response.
		/// </summary>
		public SessionCompetitorInfo[] SessionCompetitors { get; set; }

		/// <summary>
		/// When true, the grid is handled per class instead of across the whole field.
		/// </summary>
		public bool SplitGridByClass { get; set; }

		/// <summary>Initialises a new instance of the <see cref="SetGridInChampOrderArgs" /> class.</summary>
		public SetGridInChampOrderArgs()
		{
		}

		/// <summary>Contains all the information returned in response to a call on the <see cref="SetGridInChampOrderArgs"/> command.</summary>
		public class Response : CommandResponseBase, IUpdateSessionGridResult
		{
			/// <summary>Gets the command identifier of the command that issued this response.</summary>
			public override string CommandId
			{
				// Paired with the SETSESGRDINCHMPORDR command identifier so the response matches
				// its request.
				get { return SetGridInChampOrderArgs.Command; }
			}

			/// <summary>
			/// The grid in championship order, exposed through IUpdateSessionGridResult like the
			/// other grid-reordering responses.
			/// </summary>
			public SessionCompetitorInfo[] SessionCompetitors { get; set; }
		}
	}
}
