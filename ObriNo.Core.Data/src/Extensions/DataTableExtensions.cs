/*
 * Lets LINQ run over a DataTable's rows by yielding each DataRow lazily in index order.
 */
using System.Collections.Generic;
using System.Data;

namespace ObriNo.Core.Data.Extensions
{
  public static class DataTableExtensions
  {
    public static IEnumerable<DataRow> AsEnumerable(this DataTable table)
    {
      for (var i = 0; i < table.Rows.Count; i++)
        yield return table.Rows[i];
    }
  }
}
