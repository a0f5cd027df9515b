/*
 * Holds a competitor's id, number, name, class and sub-class codes as plain settable properties.
 */
namespace ObriNo.UI.CommonViewModels
{
    public class SessionCompetitor
    {
        public int EventCompetitorId { get; set; }
        public string Number { get; set; }
        public string Name { get; set; }
        public string ClassCode { get; set; }
        public string SubClassCode { get; set; }
    }
}
