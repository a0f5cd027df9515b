/*
 * Wraps a set of competitor groups and gives it value identity from their race class codes, so
 * sets holding the same classes in any order compare equal.
 */
namespace ObriNoService.Command.Templates
{
    using RaceManagement.Core.Model;

    using System.Collections.Generic;
    using System.Linq;

    public struct CompetitorGroups
    {
        public CompetitorGroups(IEnumerable<CompetitorGroup> groups)
        {
            Groups = groups;
        }

        public IEnumerable<CompetitorGroup> Groups { get; }

        public override string ToString()
        {
            // Codes are sorted first, so groups with codes B and A both print as A_B.
            return string.Join("_", Groups.OrderBy(g => g.RaceClass.Code).Select(g => g.RaceClass.Code));
        }

        public override int GetHashCode()
        {
            return Groups.OrderBy(g => g.RaceClass.Code).Aggregate(0, (current, g) => 33 * current ^ g.RaceClass.Code.GetHashCode());
        }

        public override bool Equals(object obj)
        {
            return obj is CompetitorGroups && obj.ToString() == this.ToString();
        }
    }
}
