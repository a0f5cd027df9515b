using System.ComponentModel;

namespace ObriNo.Core.Enums
{
    /// <summary>
    /// Kind of an event or event template. The description is the two letter event type code.
    /// </summary>
    public enum EventType
    {
        /// <summary>
        /// A standard event.
        /// </summary>
        [Description("ST")]
        General = 0,

        [Description("AD")]
        ArriveAndDrive = 1,
        [Description("EN")]
        Endurance = 2,
        [Description("GP")]
        GrandPrix = 3,
        /// <summary>
        /// An event created without a template.
        /// </summary>
        [Description("ST")]
        Empty = 4,

        /// <summary>
        /// A group format made of other templates.
        /// </summary>
        [Description("ST")]
        Composite = 5,

        /// <summary>
        /// A heats format for a class.
        /// </summary>
        [Description("ST")]
        Heats = 6,

        /// <summary>
        /// A format that only records results.
        /// </summary>
        [Description("ST")]
        ResultOnly = 7,

        /// <summary>
        /// A booked event to be imported.
        /// </summary>
        [Description("ST")]
        Club = 8,

        /// <summary>
        /// Results are confirmed automatically.
        /// </summary>
        [Description("ST")]
        ChampionshipEvent = 9,

        /// <summary>
        /// Results are confirmed automatically.
        /// </summary>
        [Description("ST")]
        Testing = 10
    }
}
