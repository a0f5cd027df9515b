/*
 * Imports championship competitors from a CSV file into a flyout and sends them to the timing
 * service. Show stores the championship id, clears the file name and list, and opens the flyout.
 * Browse or typing sets ImportFileName, which drives CanLoad. Load maps recognised header names to
 * column positions, then turns each later line into a competitor record. Save posts the list for
 * the stored id and closes on success; load and save failures go to Message rather than being
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using Caliburn.Micro;
using MahApps.Metro.Controls;

namespace ObriNo.UI.Modules.Championships.Flyouts {

	public class ImportCompetitorsFlyoutViewModel : FlyoutBaseViewModel, IImportCompetitorsFlyoutViewModel, IDataErrorInfo {

		private readonly ITimingServiceClient _timingServiceClient;

		private string _importFileName;
		private string _message;
		private int _championshipId;

		public ImportCompetitorsFlyoutViewModel(ITimingServiceClient timingServiceClient) : base("ImportChampCompetitors", "Import competitors", Position.Left) {
			_timingServiceClient = timingServiceClient;
			Competitors = new BindableCollection<AddChampionshipCompetitorsInfo>();
		}

		public IObservableCollection<AddChampionshipCompetitorsInfo> Competitors { get; }

		public Task Show(int championshipId) {
			_championshipId = championshipId;
			ImportFileName = "";
			Competitors.Clear();
			IsOpen = true;
			return Task.FromResult(true);
		}

		public string ImportFileName {
			get { return _importFileName; }
			set {
				Set(ref _importFileName, value);
				// CanLoad is derived from ImportFileName, so its change must be announced too or
				// the Load action's enabled state goes stale.
				NotifyOfPropertyChange(nameof(CanLoad));
			}
		}

		public void Browse() {
			var dialog = new System.Windows.Forms.OpenFileDialog{CheckFileExists = true, Filter = @"csv files|*.csv", Multiselect = false};
			var result = dialog.ShowDialog();
			if (result == System.Windows.Forms.DialogResult.OK) {
				ImportFileName = dialog.FileName;
			}
		}

		public string Message {
			get { return _message; }
			set { Set(ref _message, value); }
		}

		/// <summary>
		/// File.Exists is checked only when this is evaluated; a file removed afterwards makes
		/// ReadAllLines throw, which Load catches.
		/// </summary>
		public bool CanLoad => !string.IsNullOrWhiteSpace(ImportFileName) && File.Exists(ImportFileName);

		public void Load() {
			try {
			var lines = File.ReadAllLines(ImportFileName);

			var headerLine = lines.FirstOrDefault();
			// An empty file or a blank first line leaves the current list as it was.
			if (string.IsNullOrWhiteSpace(headerLine)) {
				Message = "file contains no data";
				return;
			}

			var headers = ParseHeaders(headerLine);

			// Every line after the header becomes a record, so a blank line yields a competitor
			// with empty text fields, no transponder and IsNovice false.
			var competitors = lines.Skip(1).Select(l => {
				var data = SplitLine(l);
				return ParseCompetitor(data, headers);
			}).ToList();

			// ToList has already parsed every line, so a parse exception leaves the previous list
			// untouched.
			Competitors.Clear();
			Competitors.AddRange(competitors);
			}
			catch (Exception ex) {
				Message = ex.Message;
			}
		}

		public async Task Save() {
			try {
				// Sends whatever is currently in Competitors for the id given to the last Show
				// call.
				var response = await _timingServiceClient.AddChampionshipCompetitors(_championshipId, Competitors.ToArray());
				if (response.Success) {
					IsOpen = false;
				}
				else {
					Message = response.Error;
				}
			}
			catch (Exception ex) {
				Message = ex.Message;
			}
		}

		/// <summary>
		/// Matched exactly after trimming, so a header such as "Name" is ignored.
		/// </summary>
		private static readonly string[] validHeaders = {"number", "name", "first_name", "last_name", "transponder", "sub_class", "is_novice", "licence_number"};

		/// <summary>
		/// For "number, Name,transponder" the result is {number: 0, transponder: 2}. A valid header
		/// repeated makes ToDictionary throw, and Load reports that through Message.
		/// </summary>
		private Dictionary<string, int> ParseHeaders(string headerLine) {
			return SplitLine(headerLine)
					.Select((key, ix) => new {key = key.Trim(), ix})
					.Where(x => validHeaders.Contains(x.key))
					.ToDictionary(x => x.key, x => x.ix);
		}

		private IList<string> SplitLine(string line) {
			var inQuotes = false;
			var fields = new List<string>();
			var field = new StringBuilder(100);

			// A quote toggles quoting and is dropped, so 12,"Smith, J",345 gives 12 / Smith, J /
			// 345.
			foreach (var ch in line) {
				if (ch == '"')
					inQuotes = !inQuotes;
				else if (ch == ',' && !inQuotes) {
					fields.Add(field.ToString());
					field.Clear();
				}
				else {
					field.Append(ch);
				}
			}
			// A trailing empty field is not added; ParseCompetitor treats the missing index as
			// empty text.
			if (field.Length > 0)
				fields.Add(field.ToString());

			return fields;
		}

		/// <summary>
		/// Each column is read only if its header was found and the row is long enough, so short
		/// rows yield empty values.
		/// </summary>
		public static AddChampionshipCompetitorsInfo ParseCompetitor(IList<string> data, Dictionary<string, int> headers) {
			var number = headers.TryGetValue("number", out var i_number) && data.Count > i_number ? data[i_number] : "";

			var name = "";
			// A name column wins; otherwise first and last names are joined and trimmed, so "Ann"
			// and "" give "Ann".
			if (headers.ContainsKey("name")) {
				name = headers.TryGetValue("name", out var i_name) && data.Count > i_name ? data[i_name] : "";
			}
			else if (headers.ContainsKey("first_name") || headers.ContainsKey("last_name")) {
				var first_name = headers.TryGetValue("first_name", out var i_first_name) && data.Count > i_first_name ? data[i_first_name] : "";
				var last_name = headers.TryGetValue("last_name", out var i_last_name) && data.Count > i_last_name ? data[i_last_name] : "";
				name = (first_name + " " + last_name).Trim();
			}

			// Null when the column is missing or its text is not an integer.
			var transponder = headers.TryGetValue("transponder", out var i_transponder) && data.Count > i_transponder && int.TryParse(data[i_transponder], out var i_transponder_val) ? (int?) i_transponder_val : null;
			var subClass = headers.TryGetValue("sub_class", out var i_class) && data.Count > i_class ? data[i_class] : "";

			var isNovice = headers.TryGetValue("is_novice", out var i_novice) && data.Count > i_novice ? data[i_novice] : "";
			// "true" or "false" in any case parse directly; otherwise only "y" or "yes", in any
			// case, count as true.
			var isNoviceBool = bool.TryParse(isNovice, out var isNoviceBoolTemp) ? isNoviceBoolTemp : isNovice.ToLower() == "y" || isNovice.ToLower() == "yes";

			var licenceNumber = headers.TryGetValue("licence_number", out var i_licence) && data.Count > i_licence ? data[i_licence] : "";

			return new AddChampionshipCompetitorsInfo
			{
				Number = number,
				Name = name,
				Transponder = transponder,
				SubClass = subClass,
				IsNovice = isNoviceBool,
				LicenceNumber = licenceNumber
			};
		}



		#region Errors

		/// <summary>
		/// Returns null for every column, so bindings see no validation error.
		/// </summary>
		public string this[string columnName] =>
				null;

		public string Error { get; }

		#endregion

	}

}
