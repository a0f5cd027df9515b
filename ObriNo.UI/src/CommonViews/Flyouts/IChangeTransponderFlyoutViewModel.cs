using System.Collections.Generic;
using System.Threading.Tasks;

namespace ObriNo.UI.CommonViews.Flyouts
{
    /// <summary>
    /// Flyout for changing a transponder number in a session.
    /// </summary>
    public interface IChangeTransponderFlyoutViewModel : Infrastructure.IFlyoutBaseViewModel
    {
        Task Show(int sessionId, IDictionary<string, int> transponderMap, int? transponderNumber = null);
    }
}
