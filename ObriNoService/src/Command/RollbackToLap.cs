/*
 * Rolls a session's timing back to a given lap through the timing engine. The requested rollback
 * mode decides which passing status is handed to the engine with the session id and lap number.
 */
using System;
using ObriNo.Core.Enums;
using ObriNoService.Contracts.Command;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Command
{
    public class RollbackToLap : CommandBase<RollbackToLapArgs, RollbackToLapArgs.Response, RollbackToLapImpl>
    {
        public override string Name => RollbackToLapArgs.Command;
    }

    public class RollbackToLapImpl : CommandImplBase<RollbackToLapArgs, RollbackToLapArgs.Response>
    {
        private readonly ITimingEngine _timingEngine;

        public RollbackToLapImpl(ITimingEngine timingEngine)
        {
            _timingEngine = timingEngine;
        }

        public override RollbackToLapArgs.Response Execute(RollbackToLapArgs args)
        {
            var sessionId = args.SessionId;
            PassingStatus passingStatus;

            // Raw maps to NoRecordRed and Official maps to AwaitingCrossedFinishLine. Any other
            // mode value, including an unset one, throws before the engine is called.
            switch (args.Mode)
            {
                case Contracts.Dto.RollbackModeInfo.Raw:
                    passingStatus = PassingStatus.NoRecordRed;
                    break;
                case Contracts.Dto.RollbackModeInfo.Official:
                    passingStatus = PassingStatus.AwaitingCrossedFinishLine;
                    break;
                default:
                    throw new Exception("Mode is not set");
            }

            // The lap number is passed on as given, with no range check in this method.
            _timingEngine.RollbackToLap(sessionId, args.LapNumberToRollBackTo, passingStatus);

            return Success(new RollbackToLapArgs.Response());
        }
    }
}
