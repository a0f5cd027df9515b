/*
 * Names a race class by id together with an array of sub-class names.
 */
namespace ObriNoService.Contracts.Dto
{
    public class ClassFilterInfo
    {
        public int RaceClassId {get;set;}
        public string[] SubClasses {get;set;}
    }
}
