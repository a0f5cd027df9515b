/*
 * Maps a kart number to a transponder id and an alias; it does not implement IEntity.
 */
namespace RaceManagement.Core.Model {
    public class TransponderMap {
        public virtual string KartNumber {get;set;}
        public virtual int TransponderId {get;set;}
        public virtual string Alias {get;set;}
    }
}
