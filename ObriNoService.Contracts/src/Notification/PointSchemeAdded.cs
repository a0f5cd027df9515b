/*
 * Notification payload with a constant Key, a point scheme id and name.
 */
namespace ObriNoService.Contracts.Notification
{
    public class PointSchemeAdded
    {
        public const string Key = "N_ADDPTSCHM";

        public int PointSchemeId { get; set; }
        public string PointSchemeName { get; set; }
    }
}
