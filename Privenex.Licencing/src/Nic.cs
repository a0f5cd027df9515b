/*
 * Holds one network adapter's identifier, name, type and MAC address.
 */
namespace Privenex.Licencing
{
    public class Nic
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string Mac { get; set; }
    }
}
