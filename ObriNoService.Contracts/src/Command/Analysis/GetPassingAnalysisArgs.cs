/*
 * Request and reply shapes for one command: the request carries a From and To DateTime range, and
 * the reply returns a PassingAnalysisLoop array tagged with the same static command string.
 */
using ObriNoService.Contracts.Dto.Analysis;
using System;

namespace ObriNoService.Contracts.Command.Analysis
{
    public class GetPassingAnalysisArgs : CommandArgsBase<GetPassingAnalysisArgs.Response>
    {
        public static readonly string Command = "GETPASANYS";

        public DateTime From { get; set; }

        public DateTime To { get; set; }    

        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get { return GetPassingAnalysisArgs.Command; }
            }

            public PassingAnalysisLoop[] Loops { get; set; }
        }
    }
}
