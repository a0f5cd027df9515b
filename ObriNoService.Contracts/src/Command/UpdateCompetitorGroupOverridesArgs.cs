/*
 * Sets colour overrides for competitor numbers in one event and championship. It has separate
 * background and foreground strings for regular and novice numbers, plus subclasses and a
 * transponder-map flag. The reply returns the command code.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class UpdateCompetitorGroupOverridesArgs : CommandArgsBase<UpdateCompetitorGroupOverridesArgs.Response>
    {
        public int EventId { get; set; }
        public int ChampionshipId { get; set; }

        /// <summary>
        /// All four colours are plain strings; this contract fixes no colour format.
        /// </summary>
        public string NumberBgColourOverride { get; set; }

        public string NumberFgColourOverride { get; set; }

        public string NoviceNumberBgColourOverride { get; set; }

        public string NoviceNumberFgColourOverride { get; set; }

        public SubClassInfo[] SubClasses { get; set; }
        public bool UseTransponderMap { get; set; }
        
        public static readonly string Command = "UPDEVTCGRPOVRDS";
        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get
                {
                    return UpdateCompetitorGroupOverridesArgs.Command;
                }
            }
            public Response()
            {

            }
        }
    }
}
