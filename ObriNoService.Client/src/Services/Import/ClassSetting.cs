/*
 * Holds one class's settings: an identifier fixed at construction, plus freely settable group,
 * code, competitor count, championship and subclass values.
 */
namespace ObriNoService.Client.Services.Import
{
    public class ClassSetting
    {
        public ClassSetting(System.Guid id)
        {
            Id = id;
        }

        public System.Guid Id { get; }

        public string GroupName { get; set; }

        public string ClassCode { get; set; }

        public int NumberOfCompetitors { get; set; }

        /// <summary>
        /// Nullable, so it can stay unset, unlike ChampionshipId, which defaults to zero.
        /// </summary>
        public int? RaceClassId { get; set; }

        public int ChampionshipId { get; set; }

        public string SubClass { get; set; }
    }
}
