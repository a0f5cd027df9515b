namespace RaceManagement.Core.Model.Display
{
    /// <summary>
    /// The track's safety lights, driven over the network.
    /// </summary>
    public class SafetyLightsDisplay : WebSocketDisplayBase
    {
        public override string Type => "Safety Lights";
    }
}
