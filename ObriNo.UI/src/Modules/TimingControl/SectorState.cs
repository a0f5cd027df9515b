/*
 * Flags enum of sector states. Each member is a distinct bit, so states combine with bitwise OR,
 * for example InSector | InPit = 4098. NotInSector is zero, meaning no flag is set.
 */
using System;

namespace ObriNo.UI.Modules.TimingControl
{
    [Flags]
    public enum SectorState : ushort
    {
        NotInSector = 0,

        NotSeen = 1,

        InSector = 2,

        Complete = 4,

        ChequeredFlag = 8,

        Overdue = 16,

        FormationNotInSector = 32,

        FormationInSector = 64,

        FormationComplete = 128,

        UnmatchedNotInSector = 256,

        UnmatchedInSector = 512,

        UnmatchedComplete = 1024,

        KartUnassigned = 2048,

        InPit = 4096
    }
}
