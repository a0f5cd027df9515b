/*
 * Describes one final for random heat grid setup: its code and name, its qualifier and promotion
 * counts, and a championship points array.
 */
namespace ObriNoService.Contracts.Dto
{
    public class RandomHeatGridFinal
    {
        public string FinalCode { get; set; }
        public string FinalName { get; set; }
        public int NumberOfAutoQualifiers { get; set; }
        public int NumberToPromote { get; set; }
        public int[] ChampPoints { get; set; }
    }
}
