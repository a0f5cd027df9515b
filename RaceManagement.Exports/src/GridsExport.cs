/*
 * Writes Grids.csv with one row per competitor that has a grid position (0 or more) in any session
 * of the event, ordered by session number and then grid position. Each row holds session, grid
 * position, class code, number, the name split at its last space, competitor id and a subclass
 * label with a novice prefix.
 */
using System.IO;
using System.Linq;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;

namespace RaceManagement.Exports
{
    public class GridsExport : ExportBase
    {
        private readonly Event _event;

        public GridsExport(IReadOnlySession nhSession, string filePath, Event evt) : base(nhSession, filePath)
        {
            _event = evt;
        }

        protected override void ExportToStream(StreamWriter sw, IReadOnlySession nhSession)
        {
            var grids = nhSession.Query<RaceCompetitor>().Where(rc => rc.Session.Event == _event && rc.GridPosition >= 0)
                .OrderBy(rc => rc.Session.Number).ThenBy(rc => rc.GridPosition)
                .Select(rc => new {
                    SessionNumber = rc.Session.Number,
                    rc.GridPosition,
                    rc.EventCompetitor.Competitor.RaceClass.Code,
                    rc.EventCompetitor.Competitor.Number,
                    rc.EventCompetitor.Competitor.Name,
                    rc.EventCompetitor.Competitor.Id,
                    rc.EventCompetitor.Competitor.SubClass,
                    rc.EventCompetitor.Competitor.IsNovice});

            foreach (var result in grids)
            {
                // The text before the last space goes to lastName and the text after it to
                // firstName. "Ann Lee Ray" gives "Ann Lee" and "Ray". With no space, or only a
                // leading one, both columns are written empty.
                int i = result.Name.LastIndexOf(' ');
                string lastName = i < 1 ? string.Empty : result.Name.Substring(0, i);
                string firstName = i < 1 ? string.Empty : result.Name.Substring(i);

                var data = new[]
                {
                    result.SessionNumber.ToString(),
                    result.GridPosition.ToString(),
                    result.Code,
                    result.Number,
                    lastName.Trim(),
                    firstName.Trim(),
                    result.Id.ToString(),
                    FormatSubclass(result.SubClass, result.IsNovice),
                };
                WriteRow(sw, data);
            }
        }

        /// <summary>
        /// Novices get "N" or "N-subclass". For example, "B" gives "N-B", and a blank subclass
        /// gives just "N"; other competitors keep the subclass unchanged.
        /// </summary>
        private string FormatSubclass(string subClass, bool isNovice)
        {
            if (isNovice && string.IsNullOrWhiteSpace(subClass)) return "N";
            return isNovice ? $"N-{subClass}" : subClass;
        }

        protected override string FileName => "Grids.csv";
    }
}
