/*
 * Holds the options chosen before printing an overall result and exposes them through
 * IPrintOptions. Which optional choices are offered depends on flags fixed at construction, and
 * there is no asynchronous setup or validation to do.
 */
using System.Threading.Tasks;
using ObriNo.Core.UI.Infrastructure;

namespace ObriNo.UI.CommonViews.Flyouts
{
  public class OverallResultPrintOptionsViewModel : NotifyObject, IPrintOptions
  {
    private bool _printLaptimes;
    private bool _printUnadjustedResult;
    private bool _separateResultByClass;

    public OverallResultPrintOptionsViewModel
    (
      bool resultHasAdjustments,
      bool isMultiClass,
      bool splitResultByClass)
    {
      // The Show flags are read-only and set once here. SeparateResultByClass starts from the
      // caller's split setting, while PrintLaptimes and PrintUnadjustedResult start false.
      ShowPrintUnadjustedResult = resultHasAdjustments;
      ShowSeparateResultByClass = isMultiClass;
      SeparateResultByClass = splitResultByClass;
    }

    public bool PrintLaptimes
    {
      get => _printLaptimes;
      set => Set(ref _printLaptimes, value);
    }

    public bool PrintUnadjustedResult
    {
      get => _printUnadjustedResult;
      set => Set(ref _printUnadjustedResult, value);
    }

    public bool SeparateResultByClass
    {
      get => _separateResultByClass;
      set => Set(ref _separateResultByClass, value);
    }

    public bool ShowPrintUnadjustedResult { get; }
    public bool ShowSeparateResultByClass { get; }

    public Task Initialize()
    {
      return Task.FromResult(true);
    }

    public bool IsValid => true;
  }
}
