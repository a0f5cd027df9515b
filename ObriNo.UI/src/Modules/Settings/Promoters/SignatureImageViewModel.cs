namespace ObriNo.UI.Modules.Settings.Promoters
{
    /// <summary>
    /// A signature image an official can sign reports with; shown by its name.
    /// </summary>
    public class SignatureImageViewModel
    {
        public string Name { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
