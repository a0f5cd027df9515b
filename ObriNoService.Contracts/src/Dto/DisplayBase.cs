/*
 * Abstract base holding each display's startup mode, id, name and enabled flag, and only
 * subclasses can construct it.
 */
namespace ObriNoService.Contracts.Dto
{
    #region Display

    public abstract class DisplayBase
    {
        protected DisplayBase()
        {
        }

        public StartupModeInfo Mode { get; set; }
        public int DisplayId { get; set; }
        public string Name { get; set; }
        public bool Enabled { get; set; }
    }

    #endregion
}
