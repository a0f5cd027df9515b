using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Update the set of roles for a particular promoter.
    /// </summary>
    public class UpdatePromoterOfficialRolesArgs : CommandArgsBase<UpdatePromoterOfficialRolesArgs.Response>
    {
        /// <summary>
        /// The integer ID of the UpdatePromoterOfficialRoles command.
        /// </summary>
        /// 
        public static readonly string Command = "UPDPRMTROFLRLS";

        /// <summary>
        /// The promoter id for the official roles to be updated
        /// </summary>
        public int PromoterId { get; set; }

        /// <summary>
        /// The list of OfficialRoles which are to apply to this promoter.
        /// </summary>
        public OfficialRoleInfo[] Roles { get; set; }

        /// <summary>
        /// Response object to acknowledge execution of an UpdatePromoterOfficialRoles command
        /// </summary>
        public class Response : CommandResponseBase
        {
            /// <summary>
            /// The integer ID of the UpdatePromoterOfficialRoles command.
            /// </summary>
            /// 
            public override string CommandId => Command;
        }
    }
}
