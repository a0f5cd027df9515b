/*
 * Two allocation modes, 0 and 1, each with a longer alias name that shares its value.
 */
namespace ObriNoService.Contracts.Dto
{
    public enum AllocationTypeInfo
    {
        Sequential,
        Corresponding,
        SetSequentialTransponderNumbers = Sequential,
        ByCompetitorNumber = Corresponding
    }
}
