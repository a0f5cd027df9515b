/*
 * Per-competitor row state for timing views. It covers identity, position, class, kart and
 * transponder details, number colours, tyre type and lap count. All members are settable except
 * IsUnassigned, IsKartCompetitor and Karts. Karts is an observable collection, so bound lists
 * update as karts are added or removed.
 */
using Caliburn.Micro;
using ObriNoService.Contracts.Dto;

namespace ObriNo.UI.Modules.Timing
{
    public interface ICompetitorStatusViewModel
    {
        string Status { get; set; }

        int RaceCompetitorId { get; set; }

        int EventCompetitorId { get; set; }

        int Position { get; set; }

        int GridPosition { get; set; }

        string CompetitorName { get; set; }

        string CompetitorNumber { get; set; }

        string ClassCode { get; set; }

        string SubClass { get; set; }

        bool IsUnassigned { get; }

        bool IsKartCompetitor { get; }

        string Message { get; set; }

        IObservableCollection<AllocatedKartViewModel> Karts { get; }

        int TransponderNumber { get; set; }

        string KartNumber { get; set; }

        bool KartUnassigned { get; set; }

        string NumberFgColour { get; set; }

        string NumberBgColour { get; set; }

        TyreTypeInfo TyreType { get; set; }

        bool IsAdjusted { get; set; }

        bool Seen { get; set; }

        /// <summary>
        /// Nullable, so a lap count that is not set stays distinct from zero laps.
        /// </summary>
        short? NumberOfLaps { get; set; }
    }
}
