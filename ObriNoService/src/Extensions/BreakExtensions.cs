/*
 * Converts a race-management Break into the BreakInfo contract, keeping only the owning event's Id
 * rather than the whole event.
 */
using ObriNoService.Contracts.Dto;
using RaceManagement.Core.Model;

namespace ObriNoService.Extensions
{
	public static class BreakExtensions
	{
		public static BreakInfo ToBreakInfo(this Break brk)
		{
			return new BreakInfo()
			{
				Id = brk.Id,
				EventId = brk.Event.Id,
				Name = brk.Name,
				StartTime = brk.StartTime,
				EndTime = brk.EndTime
			};
		}
	}
}
