/*
 * Maps a circuit safety check to its transfer object, carrying who checked it and when.
 */
using ObriNoService.Contracts.Dto;
using RaceManagement.Core.Model.Maintenance;

namespace ObriNoService.Extensions
{
    public static class CircuitCheckExtensions
    {
        /// <summary>
        /// Maps Circuit safety check to DTO
        /// </summary>
        /// <param name="check"></param>
        /// <returns></returns>
        public static CircuitSafetyCheckInfo ToCircuitSafetyCheckInfo(this CircuitSafetyCheck check)
        {
            // A null check gives a null DTO rather than an exception, so callers can map an absent
            // check directly.
            if (check == null)
            {
                return null;
            }
            return new CircuitSafetyCheckInfo
            {
                CheckedBy = check.CheckedBy,
                WhenChecked = check.WhenChecked
            };
        }
    }
}
