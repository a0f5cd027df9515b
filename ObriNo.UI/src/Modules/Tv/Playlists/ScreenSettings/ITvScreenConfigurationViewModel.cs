/*
 * Screen configuration editor that loads from an args string and builds one back.
 */
using System.Threading.Tasks;
using Caliburn.Micro;

namespace ObriNo.UI.Modules.Tv.Playlists.ScreenSettings
{
    public interface ITvScreenConfigurationViewModel
    {
        Task Initialize(string args);

        string BuildArgs();
    }
}
