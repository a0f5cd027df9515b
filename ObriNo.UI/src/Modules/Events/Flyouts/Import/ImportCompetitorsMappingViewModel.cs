/*
 * First step of a competitor import, which reads the header line of a comma-separated stream and
 * offers one mapping row per non-blank heading, each choosing from the known column names. Next
 * passes the chosen pairs of column name and index to the owner's callback, and Cancel calls the
 * cancel callback. Only the first line is read, so the reader is left positioned at the data rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ObriNo.Core.UI.Infrastructure;
using Caliburn.Micro;

namespace ObriNo.UI.Modules.Events.Flyouts.Import
{
    public class ImportCompetitorsMappingViewModel : NotifyObject
    {
        private readonly StreamReader _streamReader;
        private readonly Action<IReadOnlyCollection<(string knownColumn, int index)>> _next;
        private readonly Action _cancel;
        private readonly string[] _knownColumns;

        public ImportCompetitorsMappingViewModel(StreamReader streamReader, string[] knownColumns, Action<IReadOnlyCollection<(string knownColumn, int index)>> next, Action cancel)
        {
            // Puts a placeholder at index 0, which every ColumnMapViewModel selects at first and
            // Next treats as unmapped.
            _knownColumns = new string[] { "<not mapped>" }.Concat(knownColumns).ToArray();
            _streamReader = streamReader;
            _next = next;
            _cancel = cancel;
            Map = new BindableCollection<ColumnMapViewModel>();
            Initialize();
        }

        private string _message;
        public string Message
        {
            get => _message;
            set => Set(ref _message, value);
        }

        public IObservableCollection<ColumnMapViewModel> Map { get; }

        public void Initialize()
        {
            var line = _streamReader.ReadLine();
            // An empty stream leaves Map empty and reports it through Message.
            if (line == null)
            {
                Message = "No data found in file";
                return;
            }
            var headings = line.Split(',');
            // Indices are taken before blank headings are filtered out, so each Index keeps its
            // original column position; for example, "Name,,Number" yields Name at 0 and Number at
            // 2.
            Map.AddRange(headings.Select((col, ix) => (col, ix)).Where(x => !string.IsNullOrWhiteSpace(x.col)).Select(x => new ColumnMapViewModel(x.col, x.ix, _knownColumns)));
        }

        public void Next()
        {
            // Rows still on the placeholder are dropped by string comparison, so only mapped
            // columns reach the callback.
            _next(Map.Where(x => x.SelectedKnownColumn != _knownColumns[0]).Select(x => (x.SelectedKnownColumn, x.Index)).ToList().AsReadOnly());
        }

        public void Cancel()
        {
            _cancel();
        }

        public class ColumnMapViewModel : NotifyObject
        {
            public ColumnMapViewModel(string heading, int index, string[] knownColumns)
            {
                Heading = heading;
                Index = index;
                KnownColumns = new BindableCollection<string>(knownColumns);
                SelectedKnownColumn = KnownColumns[0];
            }

            public string Heading { get; }
            public int Index { get; }
            public IObservableCollection<string> KnownColumns { get; }
            private string _selectedKnownColumn;

            public string SelectedKnownColumn
            {
                get => _selectedKnownColumn;
                set => Set(ref _selectedKnownColumn, value);
            }
        }
    }
}
