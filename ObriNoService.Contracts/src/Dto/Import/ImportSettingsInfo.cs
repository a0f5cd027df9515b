namespace ObriNoService.Contracts.Dto.Import
{
    /// <summary>
    /// Promoter import settings; the offsets give the days searched before and after today.
    /// </summary>
    public class ImportSettingsInfo
    {
        public int PromoterId { get; set; }
        /// <summary>
        /// Spelled as it stands; the name is part of the JSON.
        /// </summary>
        public bool IsImportEnbled { get; set; }
        public int SearchStartDateOffset { get; set; }
        public int SearchEndDateOffset { get; set; }
    }
}
