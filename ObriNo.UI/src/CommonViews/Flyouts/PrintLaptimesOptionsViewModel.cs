/*
 * Holds the free-text driver numbers for a lap-times printout. No parsing or validation happens
 * here, so IsValid is always true.
 */
using System.Threading.Tasks;
using ObriNo.Core.UI.Infrastructure;

namespace ObriNo.UI.CommonViews.Flyouts
{
  public class PrintLaptimesOptionsViewModel : NotifyObject, IPrintOptions
  {
    private string _driverNumbers;

    public string DriverNumbers
    {
      get => _driverNumbers;
      set => Set(ref _driverNumbers, value);
    }
   
    public Task Initialize()
    {
      return Task.FromResult(true);
    }

    public bool IsValid => true;
  }
}
