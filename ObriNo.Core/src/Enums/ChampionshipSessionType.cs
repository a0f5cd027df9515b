using RaceManagement.Core.Attributes;

namespace ObriNo.Core.Enums
{
    /// <summary>
    /// Kind of session a championship scores; the code is the session type code used in
    /// championship tables. None has no code, so the session type code of the session is used
    /// instead.
    /// </summary>
    public enum ChampionshipSessionType
    {
        /// <summary>
        /// Not a championship session type.
        /// </summary>
        None = 0,

        [Code("H")]
        Heat = 1,
        [Code("PF")]
        PreFinal = 2,
        [Code("F")]
        Final = 3
    }
}
