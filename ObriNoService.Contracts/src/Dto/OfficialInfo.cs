namespace ObriNoService.Contracts.Dto
{
    public class OfficialInfo
    {
        /// <summary>
        /// Spelled as it stands; the name is part of the JSON.
        /// </summary>
        public int OffialId { get; set; }
        public string Name { get; set; }
        public string SignatureImagePath { get; set; }
    }
}
