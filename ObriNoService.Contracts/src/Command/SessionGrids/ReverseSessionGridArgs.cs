namespace ObriNoService.Contracts.Command.SessionGrids
{
	using ObriNoService.Contracts.Dto;

	/// <summary>
	/// Reverses the order of a session grid.
	/// </summary>
	public class ReverseSessionGridArgs : CommandArgsBase<ReverseSessionGridArgs.Response>
	{
		/// <summary>
		/// Gets the command identifier.
		/// </summary>
		public static readonly string Command = "REVSESGRID";

		/// <summary>
		/// Identifies the session whose grid order is reversed.
		/// </summary>
		public int SessionId { get; set; }

		/// <summary>
		/// The current grid order to reverse; the reversed order is returned in the response.
		/// </summary>
		public SessionCompetitorInfo[] SessionCompetitors { get; set; }

		/// <summary>
		/// When true, the grid is handled per class instead of across the whole field.
		/// </summary>
		public bool SplitGridByClass { get; set; }

		/// <summary>Initialises a new instance of the <see cref="ReverseSessionGridArgs" /> class.</summary>
		public ReverseSessionGridArgs()
		{
		}

		/// <summary>Contains all the information returned in response to a call on the <see cref="ReverseSessionGridArgs"/> command.</summary>
		public class Response : CommandResponseBase, IUpdateSessionGridResult
		{
			/// <summary>Gets the command identifier of the command that issued this response.</summary>
			public override string CommandId
			{
				// Paired with the REVSESGRID command identifier so the response matches its
				// request.
				get { return ReverseSessionGridArgs.Command; }
			}

			/// <summary>
			/// The reversed grid, exposed through IUpdateSessionGridResult like the other
			/// grid-reordering responses.
			/// </summary>
			public SessionCompetitorInfo[] SessionCompetitors { get; set; }
		}
	}
}
