namespace ObriNoService.Contracts.Command.SessionGrids
{
	using ObriNoService.Contracts.Dto;

	/// <summary>
	/// Applies a change to a session grid after a drag-drop.
	/// </summary>
	public class ApplyGridChangeArgs : CommandArgsBase<ApplyGridChangeArgs.Response>
	{
		/// <summary>
		/// Gets the command identifier.
		/// </summary>
		public static readonly string Command = "APPLYGRDCHG";

		/// <summary>
		/// Identifies the session whose grid is being rearranged after the drag-drop.
		/// </summary>
		public int SessionId { get; set; }

		/// <summary>
		/// The competitors of the session in their new grid order after the drag-drop; the response
		/// returns no grid, so the caller keeps this order itself.
		/// </summary>
		public SessionCompetitorInfo[] SessionCompetitors { get; set; }

		/// <summary>Initialises a new instance of the <see cref="ApplyGridChangeArgs" /> class.</summary>
		public ApplyGridChangeArgs()
		{
		}

		/// <summary>Contains all the information returned in response to a call on the <see cref="ApplyGridChangeArgs"/> command.</summary>
		public class Response : CommandResponseBase
		{
			/// <summary>Gets the command identifier of the command that issued this response.</summary>
			public override string CommandId
			{
				// This response carries no grid, unlike the randomize, reverse and
				// championship-order responses, which return the updated competitors.
				get { return ApplyGridChangeArgs.Command; }
			}
		}
	}
}
