/*
 * Pairs a transponder id with its long number.
 */
namespace ObriNoService.Contracts.Dto
{
    public class TransponderInfo
    {
        public int TransponderId { get; set; }
        public int LongNumber { get; set; }
    }
}
