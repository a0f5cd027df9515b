namespace ObriNo.UI.Icons
{
    /// <summary>
    /// A round tick: all is well.
    /// </summary>
    public class RoundOK : IconControlBase
    {
        public RoundOK()
            : base("✔")
        {
        }
    }
}
