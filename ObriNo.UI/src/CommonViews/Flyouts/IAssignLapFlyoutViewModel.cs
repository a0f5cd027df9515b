using System;
using System.Threading.Tasks;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using ObriNoService.Contracts.Dto;

namespace ObriNo.UI.CommonViews.Flyouts
{
    /// <summary>
    /// Flyout for assigning a lap passing to a competitor of a session.
    /// </summary>
    public interface IAssignLapFlyoutViewModel : Infrastructure.IFlyoutBaseViewModel
    {
        Task Show(int eventId, int sessionId, int[] sessionGroups, Func<int, Tuple<int, LapStatus, TimeStamp?, TimeStamp>[]> competitorLapsLookup, long lapPassingId, TimeStamp lapTimeStamp, LapSource source, TimeStamp? raceTime, TimeStampPrecisionInfo timeStampPrecision);
    }
}
