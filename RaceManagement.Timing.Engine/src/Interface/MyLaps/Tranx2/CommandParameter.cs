/*
 * Holds one named request field whose value falls back to a fixed default until a value is set.
 */
namespace RaceManagement.Timing.Engine.Interface.MyLaps.Tranx2
{
    public class CommandParameter
    {
        private readonly string _name;
        private string _value;
        private readonly string _defaultValue;

        public CommandParameter(string name, string defaultValue)
        {
            _name = name;
            _defaultValue = defaultValue;
            _value = null;
        }

        public string Name
        {
            get { return _name; }
        }

        public string Value
        {
            // Assigning null restores the default, since only a non-null _value overrides it.
            get { return _value ?? _defaultValue; }
            set { _value = value; }
        }

        public string DefaultValue
        {
            get { return _defaultValue; }
        }
    }
}
