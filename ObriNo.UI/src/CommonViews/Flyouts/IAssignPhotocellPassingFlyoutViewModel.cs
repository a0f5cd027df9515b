using System;
using System.Threading.Tasks;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using ObriNoService.Contracts.Dto;

namespace ObriNo.UI.CommonViews.Flyouts
{
    /// <summary>
    /// Flyout for assigning a photocell passing to a competitor of a session.
    /// </summary>
    public interface IAssignPhotocellPassingFlyoutViewModel : Infrastructure.IFlyoutBaseViewModel
    {
        Task Show(int eventId, int sessionId, int[] sessionGroups, Func<int, Tuple<int, LapStatus, TimeStamp?, TimeStamp>[]> competitorLapsLookup, long auxInputId, RawTimeStamp auxTimeStamp, TimeStamp? raceTime, TimeStampPrecisionInfo precision);
    }
}
