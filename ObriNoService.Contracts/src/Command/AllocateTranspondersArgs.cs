/*
 * Sends event, championship and numbering inputs to the transponder allocation command. The reply
 * carries no fields of its own.
 */
namespace ObriNoService.Contracts.Command
{
    public class AllocateTranspondersArgs : CommandArgsBase<AllocateTranspondersArgs.Response>
    {
        public static readonly string Command = "ALOCTXPS";

        public class Response : CommandResponseBase
        {
            public override string CommandId => AllocateTranspondersArgs.Command;
        }
        
        public int EventId { get; set; }
        public int ChampionshipId { get; set; }
        public int FirstTransponderNumber { get; set; }
        /// <summary>
        /// These numbers come alongside FirstTransponderNumber; the array may be null or empty.
        /// </summary>
        public int[] MissingTransponderNumbers { get; set; }
        public Dto.AllocationTypeInfo AllocationType { get; set; }
    }
}
