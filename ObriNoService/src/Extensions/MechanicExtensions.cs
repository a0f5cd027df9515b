/*
 * Maps a maintenance mechanic onto its DTO, copying the id, name and archived flag with no checks
 * or conversion.
 */
using ObriNoService.Contracts.Dto;
using RaceManagement.Core.Model.Maintenance;

namespace ObriNoService.Extensions
{
    public static class MechanicExtensions
    {
        public static MechanicInfo ToMechanicInfo(this Mechanic mechanic)
        {
            return new MechanicInfo()
            {
                MechanicId = mechanic.Id,
                Name = mechanic.Name,
                Archived = mechanic.Archived
            };
        }
    }
}
