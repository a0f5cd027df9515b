/*
 * Turns a driver notification into a triple of number, number text colour and plate colour.
 * Unspecific notifications give only the number; specific ones give the race competitor's number,
 * plus its colours when ShowColours is set.
 */
using System;
using RaceManagement.Core.Model;

namespace RaceManagement.Timing.Engine.Notification {

  public static class DriverNotificationExtensions {
    
    public static Tuple<string, string, string> DisplayNumber(this DriverNotification self) {
      if (self is UnspecificDriverNotification unspecific) {
        return Tuple.Create(unspecific.CompetitorNumber, (string)null, (string)null);
      }
      if (self is SpecificDriverNotification specific) {
        return Tuple.Create(
          specific.RaceCompetitor.CompetitorNumber,
          specific.ShowColours ? specific.RaceCompetitor.GetNumberPlateTextColour() : null,
          specific.ShowColours ? specific.RaceCompetitor.GetNumberPlateColour() : null
        );
      }

      // Any other DriverNotification subtype gets null rather than a tuple, so callers must check
      // for it.
      return null;
    }
  }
}
