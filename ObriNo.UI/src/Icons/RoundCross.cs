namespace ObriNo.UI.Icons
{
    /// <summary>
    /// A round cross: not valid.
    /// </summary>
    public class RoundCross : IconControlBase
    {
        public RoundCross()
            : base("✖")
        {
        }
    }
}
