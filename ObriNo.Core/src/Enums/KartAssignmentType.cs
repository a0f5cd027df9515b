using System.ComponentModel;

namespace ObriNo.Core.Enums
{
    /// <summary>
    /// How karts are assigned to the competitors of an event. None in a template means the default
    /// of the promoter.
    /// </summary>
    public enum KartAssignmentType
    {
        [Description("Default")]
        None = 0,
        [Description("Manual")]
        Manual = 1,
        /// <summary>
        /// A kart is assigned to the next competitor when it first crosses a loop.
        /// </summary>
        [Description("First loop passing")]
        FirstLoopPassing = 2,

        /// <summary>
        /// Waiting competitors are queued and take the next free kart.
        /// </summary>
        CommunalSwap = 3,

        /// <summary>
        /// Each competitor keeps the same kart.
        /// </summary>
        ByCompetitor = 4,

        /// <summary>
        /// Karts follow the team order.
        /// </summary>
        TeamOrder = 5,

        /// <summary>
        /// Karts are assigned again for each session.
        /// </summary>
        ChangeWithSession = 6,

        /// <summary>
        /// Karts are assigned through the transponder map.
        /// </summary>
        TransponderMapAssignment = 7
    }
}
