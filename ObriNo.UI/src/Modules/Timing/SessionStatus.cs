/*
 * Session lifecycle states; each Description attribute supplies the display text, and ResultIssued
 * displays as "Issued".
 */
using System.ComponentModel;

namespace ObriNo.UI.Modules.Timing
{
    public enum SessionStatus
    {
        /// <summary>
        /// Values are explicit, from 0 to 7, so Pending is the default value.
        /// </summary>
        [Description("Pending")] Pending = 0,

        [Description("Running")] Running = 1,

        [Description("Finished")] Finished = 2,

        [Description("Issued")] ResultIssued = 3,

        [Description("No result")] NoResult = 4,

        [Description("Partial result available")] PartialResultAvailable = 5,

        [Description("Result available")] ResultAvailable = 6,

        [Description("Red flag")] RedFlag = 7
    }
}
