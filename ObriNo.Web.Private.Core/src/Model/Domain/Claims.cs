/*
 * Declares the two claims as shared instances, and AllClaims lists both.
 */
namespace ObriNo.Web.Private.Core.Model.Domain
{
    /// <summary>
    /// Every claim a device can hold.
    /// </summary>
    public static class Claims
    {
        public static readonly Claim HoldClearRacesCircuit = new Claim("HoldClearRacesCircuit", "Hold and clear races (circuit)");

        public static readonly Claim HoldClearRacesTechnical = new Claim("HoldClearRacesTechnical", "Hold and clear races (technical)");

        /// <summary>
        /// Keep this below both fields: static initializers run in text order, so placed above them
        /// it would hold nulls.
        /// </summary>
        public static readonly Claim[] AllClaims = { HoldClearRacesCircuit, HoldClearRacesTechnical };
    }
}
