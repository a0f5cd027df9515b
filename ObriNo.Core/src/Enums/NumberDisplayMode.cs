using System.ComponentModel;

namespace ObriNo.Core.Enums
{
    /// <summary>
    /// Which number identifies a competitor on screens, displays and reports.
    /// </summary>
    public enum NumberDisplayMode
    {
        /// <summary>
        /// Numbers come from the transponder map; competitor numbers may be left blank.
        /// </summary>
        [Description("Transponder number")]
        TransponderNumber = 0,

        [Description("Competitor number")]
        CompetitorNumber = 1,
        [Description("Kart number")]
        KartNumber = 2
    }
}
