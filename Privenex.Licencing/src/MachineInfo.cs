/*
 * Plain data holder describing one machine: identifiers, maker and model, application, runtime and
 * OS versions, and nested records for motherboard, memory, processor and each network adapter. It
 * has no behaviour.
 */
namespace Privenex.Licencing
{
    public class MachineInfo
    {
        public string MachineName { get; set; }
        public string ProcessorId { get; set; }
        public string PrimaryDiskId { get; set; }
        public Motherboard Motherboard { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string AppVersion { get; set; }
        public string ClrVersion { get; set; }
        public string OsVersion { get; set; }
        public Memory Memory { get; set; }
        public Processor Processor { get; set; }
        public Nic[] Nics { get; set; }
    }
}
