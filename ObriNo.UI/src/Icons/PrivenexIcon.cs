namespace ObriNo.UI.Icons
{
    /// <summary>
    /// The product logo.
    /// </summary>
    public class PrivenexIcon : IconControlBase
    {
        public PrivenexIcon()
            : base("P")
        {
        }
    }
}
