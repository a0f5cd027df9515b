/*
 * Maps a grid tiebreak to its contract DTO, converting the category between enums by name, so
 * every category name must also exist in TiebreakCategoryInfo or Enum.Parse throws.
 */
using ObriNoService.Contracts.Dto;
using RaceManagement.Core.Model.Tiebreaks;
using System;

namespace ObriNoService.Extensions
{
    public static class GridTiebreakExtensions
    {
        public static GridTiebreakInfo ToGridTiebreakInfo(this GridTiebreakBase tb)
        {
            return new GridTiebreakInfo
            {
                TiebreakId = tb.Id,
                Name = tb.Name,
                Category = (TiebreakCategoryInfo)Enum.Parse(typeof(TiebreakCategoryInfo), tb.Category.ToString())
            };
        }
    }
}
