namespace RaceManagement.Timing.Engine.Model
{
    /// <summary>
    /// How the timing detail view is shown; stored as text under TimingSettingKey.DetailViewState.
    /// </summary>
    public enum DetailViewState
    {
        Grid,
    }
}
