/*
 * Print option contract with asynchronous initialization, a validity flag and property change
 * notifications.
 */
using System.ComponentModel;
using System.Threading.Tasks;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public interface IPrintOptions : INotifyPropertyChanged
    {
        Task Initialize();
        bool IsValid { get; }
    }
}
