using System.ComponentModel;

namespace ObriNo.Core.Enums
{
    /// <summary>
    /// Sporting or technical investigation state of a session result. Clear is 0, the state of a
    /// new session.
    /// </summary>
    public enum InvestigatoryState
    {
        /// <summary>
        /// No investigations.
        /// </summary>
        [Description("Clear")]
        ClearNoInvestigations = 0,

        /// <summary>
        /// The result is held while investigations run.
        /// </summary>
        [Description("On hold")]
        OnHold = 1,

        /// <summary>
        /// Investigations concluded with no further action.
        /// </summary>
        [Description("Clear - no further action")]
        InvestigationsConcludedNoAction = 2,

        /// <summary>
        /// Investigations concluded and penalties issued.
        /// </summary>
        [Description("Penalties issued")]
        InvestigationsConcludedPenalties = 3,

        /// <summary>
        /// The issued penalties are applied to the result.
        /// </summary>
        [Description("Penalties applied")]
        InvestigationsConcludedPenaltiesApplied = 4
    }
}
