namespace RaceManagement.Core.Model.Display
{
    /// <summary>
    /// Publishing of live results to the results website.
    /// </summary>
    public class WebPublisherDisplay : WebSocketDisplayBase
    {
        public override string Type => "Web Publisher";
    }
}
