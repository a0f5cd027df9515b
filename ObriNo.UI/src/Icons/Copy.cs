namespace ObriNo.UI.Icons
{
    /// <summary>
    /// Copy to the clipboard.
    /// </summary>
    public class Copy : IconControlBase
    {
        public Copy()
            : base("⧉")
        {
        }
    }
}
