/*
 * Place penalty modes numbered 0 to 2, each carrying a Description attribute whose display text
 * differs from the member name.
 */
using System.ComponentModel;

namespace ObriNoService.Contracts.Dto
{
    public enum PlacePenaltyModeInfo
    {
        [Description("No restriction")]
        NoRestriction,

        [Description("Classify before non starters")]
        InFrontOfNonStarters,

        [Description("Classify before non finishers")]
        InFrontOfNonFinishers
    }
}
