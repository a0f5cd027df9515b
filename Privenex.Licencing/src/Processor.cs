/*
 * Holds a processor's id, name, description, architecture code, clock speed in MHz, and its counts
 * of cores and logical processors.
 */
namespace Privenex.Licencing
{
    public class Processor
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public short Architecture { get; set; }
        public int SpeedMhz { get; set; }
        public int NumberOfCores { get; set; }
        public int LogicalProcessors { get; set; }
    }
}
