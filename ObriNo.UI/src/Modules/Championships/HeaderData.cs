/*
 * Pairs a heading with a group name; ToString returns only the heading.
 */
namespace ObriNo.UI.Modules.Championships
{
    public struct HeaderData
    {
        public string Heading { get; set; }
        public string Group { get; set; }

        public override string ToString()
        {
            return Heading;
        }
    }
}
