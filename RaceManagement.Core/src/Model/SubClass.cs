/*
 * Plain data holder for a subclass code and its number colours.
 */
namespace RaceManagement.Core.Model {
    public class SubClass {
        public string Code { get; set; }
        public string NumberBgColour { get; set; }
        public string NumberFgColour { get; set; }
    }
}
