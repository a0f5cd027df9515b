using System.Collections.Generic;
using System.Threading.Tasks;
using ObriNo.UI.Modules.Timing;

namespace ObriNo.UI.CommonViews.Flyouts
{
    /// <summary>
    /// Flyout for allocating karts, or mapped transponders, to a session's competitors.
    /// </summary>
    public interface IAllocateKartsFlyoutViewModel : Infrastructure.IFlyoutBaseViewModel
    {
        Task Show(int eventId, int sessionId, bool useTxMap, IEnumerable<KartViewModel> karts, IEnumerable<MappedTransponderViewModel> txMap);
    }
}
