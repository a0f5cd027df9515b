/*
 * An immutable entry for a country: its id, sequence, two Privenex strings and name. ToString
 * returns the name, so lists and combo boxes display that.
 */
namespace ObriNo.UI.Modules.Events
{
    /// <summary>
    /// A nationality a competitor can be given; shown by its name.
    /// </summary>
    public class CountryViewModel
    {
        public CountryViewModel(int id, int sequence, string privenex2, string privenex3, string name)
        {
            Id = id;
            Sequence = sequence;
            Privenex2 = privenex2;
            Privenex3 = privenex3;
            Name = name;
        }

        public int Id { get; }

        public int Sequence { get; }

        public string Privenex2 { get; }

        public string Privenex3 { get; }

        public string Name { get; }

        public override string ToString()
        {
            return Name;
        }
    }
}
