/*
 * Lists every merge tiebreak as id and name pairs, ordered by Sequence. GetMergeTiebreaks supplies
 * the command name, and GetMergeTiebreaksImpl runs the query on its own read-only session.
 */
using System.Linq;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model.MergeTiebreaks;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Command
{
    public class GetMergeTiebreaks : CommandBase<GetMergeTiebreaksArgs, GetMergeTiebreaksArgs.Response, GetMergeTiebreaksImpl>
    {
        public override string Name => GetMergeTiebreaksArgs.Command;
   }


    public class GetMergeTiebreaksImpl : CommandImplBase<GetMergeTiebreaksArgs, GetMergeTiebreaksArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;

        public GetMergeTiebreaksImpl(IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override GetMergeTiebreaksArgs.Response Execute(GetMergeTiebreaksArgs args)
        {
            // Sorting happens in the query before List, so the array keeps Sequence order; the
            // Select runs lazily when ToArray is called below, and an empty table gives an empty
            // array.
            var tiebreaks = _nhSession
                .QueryOver<MergeTiebreakBase>()
                .OrderBy(x => x.Sequence).Asc
                .List()
                .Select(st => new MergeTiebreakInfo
                {
                    MergeTiebreakId = st.Id,
                    MergeTiebreakName = st.Name
                });

            return Success(new GetMergeTiebreaksArgs.Response
            {
                MergeTiebreaks = tiebreaks.ToArray()
            });
        }


        /// <summary>
        /// The session is disposed with the implementation.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
