/*
 * A parameterless request whose reply returns the stored import defaults together with the lists
 * that go with them: race classes, formats, point schemes, grid types and tiebreaks, merge types
 * and tiebreaks, and tracks.
 */
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Dto.Import;

namespace ObriNoService.Contracts.Command.Import
{
    public class GetImportDefaultsArgs : CommandArgsBase<GetImportDefaultsArgs.Response>
    {
        public static readonly string Command = "GETIMPDFTS";

        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get { return GetImportDefaultsArgs.Command; }
            }

            /// <summary>
            /// This is the same ImportDefaultInfo type that SaveImportDefaultsArgs sends, so
            /// defaults read here can be edited and saved back.
            /// </summary>
            public ImportDefaultInfo Defaults { get; set; }

            public RaceClassInfo[] Classes { get; set; }

            public ImportFormatInfo[] Formats { get; set; }

            public PointSchemeInfo[] Points { get; set; }

            public GridTypeInfo[] GridTypes { get; set; }

            public GridTiebreakInfo[] GridTiebreaks { get; set; }

            public MergeTypeInfo[] MergeTypes { get; set; }

            public MergeTiebreakInfo[] MergeTiebreaks { get; set; }

            public TrackInfo[] Tracks { get; set; }
        }
    }
}
