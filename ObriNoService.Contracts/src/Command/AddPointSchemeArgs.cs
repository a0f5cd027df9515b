/*
 * Carries a new point scheme. All of its scores are strings rather than numbers, including the
 * excluded, DNS and DNF values. The reply's PointSchemeId is nullable, so a caller must check it
 * before use.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Creates a point scheme; Scores holds the points for each place in order.
    /// </summary>
    public class AddPointSchemeArgs : CommandArgsBase<AddPointSchemeArgs.Response>
    {
        public static readonly string Command = "ADDPTSSCHM";

        public PointSchemeTypeInfo PointSchemeType { get; set; }

        public string PointSchemeName { get; set; }

        /// <summary>
        /// Archived and MembersOnly are plain bools, so both are always sent.
        /// </summary>
        public bool Archived { get; set; }

        public bool MembersOnly { get; set; }

        public string ExcludedScore { get; set; }

        public string DnsScore { get; set; }

        public string DnfScore { get; set; }

        public string[] Scores { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;

            public int? PointSchemeId { get; set; }
        }
    }
}
