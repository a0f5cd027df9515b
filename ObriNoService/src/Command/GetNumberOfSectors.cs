using ObriNoService.Contracts.Command;
using RaceManagement.Core.Extensions;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Command
{
    public class GetNumberOfSectors : CommandBase<GetNumberOfSectorsArgs, GetNumberOfSectorsArgs.Response, GetNumberOfSectorsImpl>
    {
        public override string Name => GetNumberOfSectorsArgs.Command;
   }


    public class GetNumberOfSectorsImpl : CommandImplBase<GetNumberOfSectorsArgs, GetNumberOfSectorsArgs.Response>
    {
        private readonly ITimingEngine _timingEngine;

        public GetNumberOfSectorsImpl(ITimingEngine timingEngine)
        {
            _timingEngine = timingEngine;
        }

        public override GetNumberOfSectorsArgs.Response Execute(GetNumberOfSectorsArgs args)
        {
            // The engine is asked afresh on every call; nothing is cached here.
            return Success(new GetNumberOfSectorsArgs.Response
            {
                NumberOfSectors = _timingEngine.GetNumberOfSectors()
            });
        }
    }
}
