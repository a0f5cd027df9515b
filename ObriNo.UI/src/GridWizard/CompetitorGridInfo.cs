/*
 * Holds one competitor's row in the grid wizard: position, number, name, class and sub class, plus
 * four yes-or-no flags about that entry.
 */
namespace ObriNo.UI.GridWizard
{
    public class CompetitorGridInfo
    {
        public int Position { get; set; }

        public string Number { get; set; }

        public string Name { get; set; }

        public string ClassCode { get; set; }

        public string SubClass { get; set; }
        public bool Removed { get; set; }

        public bool LateEntry { get; set; }
        public bool Novice { get; set; }
        public bool MissingRegistrationOrder { get; set; }
    }
}
