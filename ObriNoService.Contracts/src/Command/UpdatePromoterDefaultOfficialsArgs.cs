using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Update the set of officials that will be available to any promoter group
    /// that uses this one.
    /// </summary>
    /// 
    public class UpdatePromoterDefaultOfficialsArgs : CommandArgsBase<UpdatePromoterDefaultOfficialsArgs.Response>
    {
        /// <summary>
        /// The integer ID of the UpdatePromoterDefaultOfficials command.
        /// </summary>
        /// 
        public static readonly string Command = "UPDPRMTRDFTOFLS";

        /// <summary>
        /// The promoter id for the official to be updated
        /// </summary>
        public int PromoterId { get; set; }

        /// <summary>
        /// The list of officials which are to apply to this promoter group.
        /// </summary>
        public DefaultOfficialInfo[] DefaultOfficials { get; set; }

        /// <summary>
        /// Response object to acknowledge execution of an UpdatePromoterDefaultOfficials command
        /// </summary>
        public class Response : CommandResponseBase
        {
            /// <summary>
            /// The integer ID of the UpdatePromoterDefaultOfficials command.
            /// </summary>
            /// 
            public override string CommandId => Command;
        }
    }
}
