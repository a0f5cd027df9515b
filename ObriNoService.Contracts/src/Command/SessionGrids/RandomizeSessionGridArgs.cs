namespace ObriNoService.Contracts.Command.SessionGrids
{
	using ObriNoService.Contracts.Dto;

	/// <summary>
	/// Randomizes a session grid.
	/// </summary>
	public class RandomizeSessionGridArgs : CommandArgsBase<RandomizeSessionGridArgs.Response>
	{
		/// <summary>
		/// Gets the command identifier.
		/// </summary>
		public static readonly string Command = "RNDMZSESGRID";

		/// <summary>
		/// Identifies the session whose grid is shuffled.
		/// </summary>
		public int SessionId { get; set; }

		/// <summary>
		/// The current competitors of the session sent in with the request; the shuffled result
		/// comes back in the response rather than in this array.
		/// </summary>
		public SessionCompetitorInfo[] SessionCompetitors { get; set; }

		/// <summary>
		/// When true, the grid is handled per class instead of across the whole field.
		/// </summary>
		public bool SplitGridByClass { get; set; }

		/// <summary>Initialises a new instance of the <see cref="RandomizeSessionGridArgs" /> class.</summary>
		public RandomizeSessionGridArgs()
		{
		}

		/// <summary>Contains all the information returned in response to a call on the <see cref="RandomizeSessionGridArgs"/> command.</summary>
		public class Response : CommandResponseBase, IUpdateSessionGridResult
		{
			/// <summary>Gets the command identifier of the command that issued this response.</summary>
			public override string CommandId
			{
				// Paired with the RNDMZSESGRID command identifier so the response matches its
				// request.
				get { return RandomizeSessionGridArgs.Command; }
			}

			/// <summary>
			/// The grid after shuffling, exposed through IUpdateSessionGridResult so callers can
			/// treat every grid-reordering response the same way.
			/// </summary>
			public SessionCompetitorInfo[] SessionCompetitors { get; set; }
		}
	}
}
