/*
 * Plain carrier of a competitor's id, number, name and sub-class; unlike the other model types it
 * does not implement IEntity.
 */
namespace RaceManagement.Core.Model {
    public class ChampCompetitorInfo {
        public int Id{get;set;}
        public string Number {get;set;}
        public string Name {get;set;}
        public string SubClass {get;set;}
    }
}
