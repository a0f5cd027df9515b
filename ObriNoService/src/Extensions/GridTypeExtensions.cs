/*
 * Maps a grid type to its contract DTO, converting the tiebreak category by enum name, so a name
 * absent from TiebreakCategoryInfo makes Enum.Parse throw.
 */
using ObriNoService.Contracts.Dto;
using RaceManagement.Core.Model.Grids;
using System;

namespace ObriNoService.Extensions
{
    public static class GridTypeExtensions
    {
        public static GridTypeInfo ToGridTypeInfo(this GridTypeBase gt)
        {
            return new GridTypeInfo
            {
                GridTypeId = gt.Id,
                Name = gt.Name,
                TiebreakCategory = (TiebreakCategoryInfo)Enum.Parse(typeof(TiebreakCategoryInfo), gt.TiebreakCategory.ToString())
            };
        }
    }
}
