/*
 * Holds practice-stage settings; PracticeType is a plain int rather than an enum, so any value is
 * accepted here.
 */
using ObriNoService.Contracts.Dto.Template;

namespace ObriNoService.Contracts.Dto.Import
{
    public class GrandPrixPracticeSettings
    {
        public int PracticeType { get; set; }

        public int MaxPerPractice { get; set; }

        public SessionSettingsInfo Settings { get; set; }

    }
}
