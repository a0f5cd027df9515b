/*
 * Pairs a KartAssignmentType value with a display name string.
 */
using ObriNo.Core.Enums;

namespace ObriNo.UI.Modules.Events.Templates
{
    public class KartAssignmentTypeViewModel
    {
        public KartAssignmentType Id { get; set; }
        public string Name { get; set; }
    }
}
