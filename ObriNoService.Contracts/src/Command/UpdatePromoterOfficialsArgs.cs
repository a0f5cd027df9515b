using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Update the set of officials that will be available to any promoter group
    /// that uses this one.
    /// </summary>
    /// 
    public class UpdatePromoterOfficialsArgs : CommandArgsBase<UpdatePromoterOfficialsArgs.Response>
    {
        /// <summary>
        /// The integer ID of the UpdatePromoterOfficials command.
        /// </summary>
        /// 
        public static readonly string Command = "UPDPRMTROFLS";

        /// <summary>
        /// The promoter id for the official to be updated
        /// </summary>
        public int PromoterId { get; set; }

        /// <summary>
        /// The list of officials which are to apply to this promoter group.
        /// </summary>
        public OfficialInfo[] Officials { get; set; }

        /// <summary>
        /// Response object to acknowledge execution of an UpdatePromoterOfficials command
        /// </summary>
        public class Response : CommandResponseBase
        {
            /// <summary>
            /// The integer ID of the UpdatePromoterOfficials command.
            /// </summary>
            /// 
            public override string CommandId => Command;
        }
    }
}
