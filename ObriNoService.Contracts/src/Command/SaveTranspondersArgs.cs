/*
 * Batch form of the transponder save: the request holds an array of TransponderInfo, and the
 * nested Response returns the request's command code through CommandId.
 */
using ObriNoService.Contracts;
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class SaveTranspondersArgs : CommandArgsBase<SaveTranspondersArgs.Response>
    {
        /// <summary>
        /// Both null and empty arrays can be sent; nothing in this type checks for either.
        /// </summary>
        public TransponderInfo[] Transponders { get; set; }

        public static readonly string Command = "SAVETXPS";
        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get
                {
                    return SaveTranspondersArgs.Command;
                }
            }
            public Response()
            {

            }
        }
    }
}
