/*
 * A competitor group within a race class, with display strings built from its codes, competitor
 * counts and number colour overrides.
 */
namespace ObriNoService.Contracts.Dto
{
    public class CompetitorGroupInfo
    {
        public int                Id               { get; set; }
        public RaceClassInfo      RaceClass        { get; set; }
        public string             Name             { get; set; }
        public string             ShortCode        { get; set; }

        /// <summary>
        /// Prefixes the class code: class "JR" with ShortCode "A" gives "JR-A", while a null, empty
        /// or whitespace ShortCode gives "JR". RaceClass must be set before this is read.
        /// </summary>
        public string Code
        { 
            get
            {
                if (!string.IsNullOrWhiteSpace(ShortCode))
                    return $"{RaceClass.Code}-{ShortCode}";
                else
                    return RaceClass.Code;
            }
        }
        /// <summary>
        /// Uses ShortCode alone, without the class code, so a blank ShortCode still leaves empty
        /// brackets.
        /// </summary>
        public string NameAndCode => $"{Name} ({ShortCode})";

        public bool IsDefault { get; set; }

        public bool HasCompetitors    { get; set; }
        public int Competitors { get; set; }
        public int             NumberOfHeatsWithGrid { get; set; }
        public string             NumberFgColourOverride { get; set; }
        public string             NumberBgColourOverride { get; set; }
    }
}
