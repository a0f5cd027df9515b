/*
 * Models numbered 1 to 4, so a default 0 names no model.
 */
namespace ObriNoService.Contracts.Dto
{
    public enum MultilineDisplayModelInfo
    {
        Type1 = 1,
        Type2 = 2,
        Type3 = 3,
        Type4 = 4
    }
}
