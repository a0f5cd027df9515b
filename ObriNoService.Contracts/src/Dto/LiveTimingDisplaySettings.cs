namespace ObriNoService.Contracts.Dto
{
    /// <summary>
    /// Settings of the live timing web publisher; only the common display settings.
    /// </summary>
    public class LiveTimingDisplaySettings : DisplayBase
    {
    }
}
