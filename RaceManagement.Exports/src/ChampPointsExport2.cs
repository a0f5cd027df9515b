/*
 * Writes one comma-separated row for each competitor score in every championship table given to
 * the constructor, in table order and then in each table's ScoresToShow order, to a file named
 * ChampPoints.csv.
 */
using System.Collections.Generic;
using System.IO;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model.Championships;

namespace RaceManagement.Exports
{
    public class ChampPointsExport2:ExportBase
    {
        private readonly IEnumerable<ChampionshipTable> _championshipTable;

        public ChampPointsExport2(IReadOnlySession nhSession, string filePath, IEnumerable<ChampionshipTable> championshipTable):base(nhSession, filePath)
        {
            _championshipTable = championshipTable;
        }

        protected override void ExportToStream(StreamWriter sw, IReadOnlySession nhSession)
        {
            foreach (var champTable in _championshipTable)
            {
                // Each row has 32 columns: six competitor fields, 22 round scores, the total, the
                // best score and two constant zeros.
                foreach (var competitorScore in champTable.ScoresToShow)
                {
                    var row = new List<string>();
                    row.Add(competitorScore.Competitor.RaceClass.Code);
                    row.Add(competitorScore.Position.ToString());
                    row.Add(competitorScore.Competitor.Id.ToString());
                    row.Add(competitorScore.Competitor.Name);
                    row.Add(competitorScore.Competitor.SubClass);
                    row.Add(competitorScore.Competitor.Number);
                    // Rounds run from 1 to 22 inclusive and the count is fixed, so every row has
                    // the same number of columns.
                    for (short i = 1; i <= 22; i++)
                    {
                        row.Add(competitorScore.GetRoundScore(i).ToString());
                    }
                    row.Add(competitorScore.TotalScore.ToString());
                    row.Add(competitorScore.BestScore.ToString());

                    row.Add("0");
                    row.Add("0");
                    WriteRow(sw, row.ToArray(),",");
                }
            }
        }

        protected override string FileName
        {
            get { return "ChampPoints.csv"; }
        }
    }
}
