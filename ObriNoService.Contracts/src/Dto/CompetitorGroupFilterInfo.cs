/*
 * One competitor group in a race class, offered as a filter option, with its filter type and
 * whether it is selected.
 */
using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Dto
{
    public class CompetitorGroupFilterInfo
    {
        public int CompetitorGroupId {get;set;}
        public string CompetitorGroupName {get;set;}
        public int RaceClassId {get;set;}
        public CompetitorGroupFilterType Type {get;set;}
        public bool Selected {get;set;}
    }
}
