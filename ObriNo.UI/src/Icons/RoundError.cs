namespace ObriNo.UI.Icons
{
    /// <summary>
    /// A round exclamation mark: something failed.
    /// </summary>
    public class RoundError : IconControlBase
    {
        public RoundError()
            : base("!")
        {
        }
    }
}
