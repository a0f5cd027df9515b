/*
 * Copies one passing's fields, its session id and its loop's start and finish flags into a
 * PassingInfo, one passing per call.
 */
using ObriNo.Core.Model;
using ObriNoService.Contracts.Dto;
using RaceManagement.Core.Model;

namespace ObriNoService.Extensions
{
	/// <summary>
	/// Maps a detector passing to the transfer object sent to clients.
	/// </summary>
	public static class PassingExtensions
	{
		/// <summary>
		/// Loop must be non-null, or this throws.
		/// </summary>
		public static PassingInfo ToPassingInfo(this Passing passing, bool isLiveMessage = false)
		{
			// A passing with no competitor gets its display transponder negated as the id, so
			// transponder 1234 gives -1234, and a missing session gives 0. Only the first item of
			// each timestamp pair is sent, and IsLive holds only for a live message that is not a
			// resend.
			return new()
			{
				Id = passing.Id,
				SessionId = passing.Session == null ? 0 : passing.Session.Id,
				PassingNumber = passing.PassingNumber,
				Transponder = passing.Transponder,
				DisplayTransponder = passing.DisplayTransponder,
				Timestamp = passing.PrimaryTimestamp.Item1,
				RawTimestamp = passing.PrimaryRawTimestamp.Item1,
				Time = passing.Time,
				Hits = passing.Hits,
				Signal = passing.Signal,
				RaceCompetitorId = passing.RaceCompetitor == null ? passing.DisplayTransponder * -1 : passing.RaceCompetitor.Id,
				RaceCompetitorNumber = passing.CompetitorNumber,
				RaceCompetitorName = passing.CompetitorName,
				Status = passing.Status,
				Source = passing.Source,
				IsStart = passing.Loop.IsStart,
				IsFinish = passing.Loop.IsFinish,
				LowBattery = passing.LowBattery,
				IsLive = isLiveMessage && !passing.IsResend,
				IsYellowFlag = passing.IsYellowFlag,
				LapTimeDisallowed = passing.LapTimeDisallowed,
			};
		}
	}
}
