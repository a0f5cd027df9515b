/*
 * Turns an InvestigatoryState into display text in two lengths. The short form merges related
 * states, and the long form names each state apart. Both switches cover the same five members and
 * differ in what they return for any other value.
 */
using ObriNo.Core.Enums;

namespace ObriNo.Core.Extensions
{
    /// <summary>
    /// investigatory state extensions
    /// </summary>
    public static class InvestigatoryStateExtensions
    {
        /// <summary>
        /// Converts to statestring.
        /// </summary>
        /// <param name="state">The state.</param>
        /// <returns></returns>
        public static string ToStateString(this InvestigatoryState state)
        {
            // The short form merges pairs: both cleared states give "Clear" and both penalty
            // states give "Pen". Callers can't tell the states in a pair apart from this text
            // alone.
            switch (state)
            {
                case InvestigatoryState.ClearNoInvestigations:
                case InvestigatoryState.InvestigationsConcludedNoAction:
                    return "Clear";
                case InvestigatoryState.OnHold:
                    return "Held";
                case InvestigatoryState.InvestigationsConcludedPenalties:
                case InvestigatoryState.InvestigationsConcludedPenaltiesApplied:
                    return "Pen";
            }
            // Any unlisted value, including integers outside the enum, yields an empty string.
            return "";
        }

        /// <summary>
        /// Converts to long statestring.
        /// </summary>
        /// <param name="state">The state.</param>
        /// <returns></returns>
        public static string ToLongStateString(this InvestigatoryState state)
        {
            switch (state)
            {
                case InvestigatoryState.ClearNoInvestigations:
                    return "Clear";
                case InvestigatoryState.InvestigationsConcludedNoAction:
                    return "Clear - no further action";
                case InvestigatoryState.OnHold:
                    return "On hold";
                case InvestigatoryState.InvestigationsConcludedPenalties:
                    return "Penalties issued";
                case InvestigatoryState.InvestigationsConcludedPenaltiesApplied:
                    return "Penalties applied";
            }
            // Unlisted values give "Not set" here, not the empty string that the short form
            // returns.
            return "Not set";
        }
    }
}
