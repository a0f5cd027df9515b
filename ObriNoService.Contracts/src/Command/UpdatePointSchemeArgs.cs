using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Arguments for the UPDPTSSCHM command. ExcludedScore, DnsScore, DnfScore and each entry of
    /// Scores are sent as strings rather than numbers, so any parsing of them happens on the
    /// receiving side. The comment on Scores says the entries run from small to large, so the order
    /// of the array carries meaning and a sender should not reorder it. The response returns the
    /// resulting scheme as a PointSchemeInfo.
    /// </summary>
    public class UpdatePointSchemeArgs : CommandArgsBase<UpdatePointSchemeArgs.Response>
    {
        /// <summary>
        /// The integer ID of the UpdatePointScheme command.
        /// </summary>
        /// 
        public static readonly string Command = "UPDPTSSCHM";

        /// <summary>
        /// Id of the point scheme to update
        /// </summary>
        /// 
        public int PointSchemeId { get; set; }

        /// <summary>
        /// Enum to determine if scheme is Point Per Rank, Point Per Lap or Lap Trial.
        /// </summary>
        /// 
        public PointSchemeTypeInfo PointSchemeType { get; set; }

        /// <summary>
        /// Name of the point scheme
        /// </summary>
        /// 
        public string PointSchemeName { get; set; }

        /// <summary>
        /// Whether the scheme is active and selectable in the session editor.
        /// </summary>
        /// 
        public bool Archived { get; set; }

        /// <summary>
        /// Whether to just show the scheme in the members area.
        /// </summary>
        /// 
        public bool MembersOnly { get; set; }

        /// <summary>
        /// Score of the excluded points
        /// </summary>
        /// 
        public string ExcludedScore { get; set; }

        /// <summary>
        /// Score of the DNS points
        /// </summary>
        /// 
        public string DnsScore { get; set; }

        /// <summary>
        /// Score of the DNF's
        /// </summary>
        /// 
        public string DnfScore { get; set; }

        /// <summary>
        /// Array of point scores small to large.
        /// </summary>
        /// 
        public string[] Scores { get; set; }

        /// <summary>
        /// Response object to acknowledge execution of a UpdatePointScheme command.
        /// </summary>
        public class Response : CommandResponseBase
        {
            /// <summary>
            /// The integer ID of the UpdatePointScheme command.
            /// </summary>
            /// 
            public override string CommandId => Command;

            /// <summary>
            /// point scheme
            /// </summary>
            public PointSchemeInfo PointSchemeInfo { get; set; }
        }
    }
}
