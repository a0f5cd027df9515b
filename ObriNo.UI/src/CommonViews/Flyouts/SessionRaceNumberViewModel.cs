/*
 * Represents one race session's editable race number, kept both as the text being typed and as a
 * parsed nullable integer. Validation messages are reported per property through IDataErrorInfo.
 */
using System;
using System.ComponentModel;
using ObriNo.Core.UI.Infrastructure;

namespace ObriNo.UI.CommonViews.Flyouts
{
  public class SessionRaceNumberViewModel : NotifyObject, IDataErrorInfo
  {
    private string _raceNumber;

    public SessionRaceNumberViewModel(int sessionId, string name, DateTime? startTime, int? raceNumber)
    {
      RaceNumberValue = raceNumber;
      // A missing number becomes empty text, which the RaceNumber setter then parses back to null.
      RaceNumber = raceNumber.HasValue ? raceNumber.ToString() : string.Empty;
      SessionId = sessionId;
      Name = name;
      StartTime = startTime;
    }

    public int SessionId { get; }
    public string Name { get; }
    public DateTime? StartTime { get; }

    public string RaceNumber
    {
      get => _raceNumber;
      set
      {
        Set(ref _raceNumber, value);
        // Any text that doesn't parse, blank included, leaves RaceNumberValue null. Parsed values
        // are kept even when the indexer rejects them; for example, "0" gives 0 while an error is
        // shown.
        if (int.TryParse(value, out var number))
        {
          RaceNumberValue = number;
        }
        else
        {
          RaceNumberValue = null;
        }
      }
    }

    public int? RaceNumberValue { get; set; }

    public string this[string columnName]
    {
      get
      {
        if (columnName == nameof(RaceNumber) && !string.IsNullOrWhiteSpace(RaceNumber))
        {
          if (!int.TryParse(RaceNumber, out var number))
            return "Race number must be a number, or blank";
          if (number < 1)
            return "Race number must be a greater than 0, or blank";
        }

        return null;
      }
    }

    public string Error { get; private set; }
  }
}
