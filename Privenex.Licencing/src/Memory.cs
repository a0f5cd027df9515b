/*
 * Holds four memory figures for a machine: total and free physical and virtual memory.
 */
namespace Privenex.Licencing
{
    public class Memory
    {
        public long Physical { get; set; }
        public long Virtual { get; set; }
        public long FreePhysical { get; set; }
        public long FreeVirtual { get; set; }
    }
}
