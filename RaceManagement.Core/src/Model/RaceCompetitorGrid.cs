/*
 * Holds one competitor's grid slot: overall position, class code, position within the class, and
 * alignment text.
 */
namespace RaceManagement.Core.Model
{
    public class RaceCompetitorGrid
    {
      public RaceCompetitor RaceCompetitor { get; set; }
      public int OverallPosition { get; set; }
      public string ClassCode { get; set; }
      public int ClassPosition { get; set; }
      public string GridAlignment { get; set; }
    }
}
