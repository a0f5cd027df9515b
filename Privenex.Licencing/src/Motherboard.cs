/*
 * Holds a motherboard's identifying details (serial number, manufacturer, model and name), with no
 * behaviour.
 */
namespace Privenex.Licencing
{
    public class Motherboard
    {
        public string SerialNumber { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string Name { get; set; }
    }
}
