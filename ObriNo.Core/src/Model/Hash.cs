/*
 * Builds a running hash, each Add setting the value to the current value times 33 plus the new
 * integer.
 */
namespace ObriNo.Core.Model
{
    public class Hash
    {
        private int _val;

        public int Val => _val;

        public Hash Add(int val)
        {
            _val = _val*33 + val;
            return this;
        }
    }
}
