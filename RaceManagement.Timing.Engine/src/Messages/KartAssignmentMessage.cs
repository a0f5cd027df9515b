/*
 * Message assigning karts to a competitor in a session, each kart with id, number, name, number
 * colours and transponder, plus a persistence flag.
 */
namespace RaceManagement.Timing.Engine.Messages {
  public class KartAssignmentMessage {
    public int SessionId { get; set; }
    public int EventCompetitorId { get; set; }
    public int RaceCompetitorId { get; set; }
    
    public (int KartId, string Number, string Name, string NumberFgColour, string NumberBgColour, int TransponderNumber)[] AssignedKarts { get; set; }
    public bool PersistentAssignment { get; set; }
  }
}
