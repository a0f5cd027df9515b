namespace Privenex.Updater
{
    /// <summary>
    /// The application a release belongs to; sent to the updater UI by name.
    /// </summary>
    public enum ApplicationType
    {
        TimingUi,
        Cloud
    }
}
