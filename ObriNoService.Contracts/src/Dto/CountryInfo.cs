namespace ObriNoService.Contracts.Dto
{
    public class CountryInfo
    {
        public int Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Sequence is a separate ordering field, independent of Id.
        /// </summary>
        public int Sequence { get; set; }
        /// <summary>
        /// Privenex2 and Privenex3 are separate strings with no length check here.
        /// </summary>
        public string Privenex2 { get; set; }
        public string Privenex3 { get; set; }
    }
}
