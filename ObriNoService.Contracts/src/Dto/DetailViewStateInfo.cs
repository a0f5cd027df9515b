/*
 * Flags combine bitwise; for example, Enabled | UpdateOnSectorPassings is 5, and zero means none
 * is set.
 */
using System;

namespace ObriNoService.Contracts.Dto
{
    [Flags]
    public enum DetailViewStateInfo
    {
        Enabled = 1,
		DefaultTimingView = 2,
		UpdateOnSectorPassings = 4
    }
}
