/*
 * Base for file exports. Export creates or overwrites FileName inside the folder given to the
 * constructor, lets the subclass write rows through ExportToStream, closes the writer and returns
 * the full path.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RaceManagement.Core.Data.NHibernate;

namespace RaceManagement.Exports
{
    public abstract class ExportBase
    {
        private readonly IReadOnlySession _nhSession;
        private readonly string _filePath;

        protected abstract void ExportToStream(StreamWriter sw, IReadOnlySession nhSession);
        protected abstract string FileName { get; }

        protected ExportBase(IReadOnlySession nhSession, string filePath)
        {
            _nhSession = nhSession;
            _filePath = filePath;
        }

        public string Export()
        {
            using (StreamWriter sw = new StreamWriter(FullFilename, false))
            {
                ExportToStream(sw, _nhSession);
            }
            return FullFilename;
        }

        /// <summary>
        /// Joins the values with the delimiter exactly as they are, with no quoting, and ends the
        /// line.
        /// </summary>
        protected void WriteRow(StreamWriter sw, IEnumerable<string> rowData, string delimiter = ",") => sw.WriteLine(string.Join(delimiter, rowData));

        protected string FullFilename => Path.Combine(_filePath, FileName);
    }
}
