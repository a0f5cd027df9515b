/*
 * Summarises one race class within a championship: its id, code and name, with counts of
 * competitors and of novices.
 */
namespace ObriNoService.Contracts.Dto
{
    public class ClassCompetitorInfo
    {
        public int ChampionshipId {get;set;}
        public int RaceClassId {get;set;}
        public string RaceClassCode {get;set;}
        public string RaceClassName {get;set;}
        public int NumberOfCompetitors {get;set;}
        public int NumberOfNovices {get;set;}
    }
}
