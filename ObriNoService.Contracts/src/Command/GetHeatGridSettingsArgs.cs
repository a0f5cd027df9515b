/*
 * Requests heat grid settings for an event and a set of competitor groups. The nested Response
 * returns the random grid settings, the current grid, the available grid templates and the
 * selected template directory together.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class GetHeatGridSettingsArgs : CommandArgsBase<GetHeatGridSettingsArgs.Response>
    {

        #region Constants

        public static readonly string Command = "GETHTGRDSTNGS";

        #endregion Constants

        #region Properties

        public int EventId { get; set; }

        /// <summary>
        /// Groups are sent as full CompetitorGroupInfo objects rather than as ids.
        /// </summary>
        public CompetitorGroupInfo[] Groups { get; set; }

        #endregion Properties

        #region Constructors

        #endregion Constructors

        #region Responses

        public class Response : CommandResponseBase
        {

            #region Properties

            public override string CommandId => Command;

            public RandomHeatGridSettings Settings { get; set; }

            public SessionGridInfo[] Grid { get; set; }

            public GridTemplateInfo[] GridTemplates { get; set; }

            public string SelectedGridTemplateDir { get; set; }

            #endregion Properties

        }

        #endregion Responses

    }
}
