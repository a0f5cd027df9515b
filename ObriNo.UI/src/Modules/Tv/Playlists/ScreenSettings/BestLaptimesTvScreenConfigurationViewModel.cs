/*
 * Edits the settings string for a best-laptimes TV screen: a track and a class filter, a from/to
 * date window given as a count plus a unit code, and min, max, delay and hold numbers. Initialize
 * must run before the view uses the model, because it first awaits the track and class lists from
 * the timing service and only then parses the arguments and picks matching entries. Each list is
 * prefixed with a -1 "All" entry, and a missing or unknown id falls back to the first entry.
 * BuildArgs turns the current selections back into an arguments string, and the from and to unit
 * pickers share one static list of choices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.CommonViewModels;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using Caliburn.Micro;

namespace ObriNo.UI.Modules.Tv.Playlists.ScreenSettings
{
	public class BestLaptimesTvScreenConfigurationViewModel : NotifyObject, ITvScreenConfigurationViewModel
	{
		private readonly ITimingServiceClient _timingServiceClient;

		private readonly BindableCollection<TrackInfo> _tracks = new BindableCollection<TrackInfo>();
		
		private readonly BindableCollection<RaceClassInfo> _classes = new BindableCollection<RaceClassInfo>();

		/// <summary>
		/// Shared by both date pickers; the blank code on the first entry means no limit, and it is
		/// the entry that ParseDate's default ("" code) resolves to.
		/// </summary>
		private static readonly SelectionItem[] _dateSelections = new[]
		{
			new SelectionItem { Code = "", Name = "No restriction" },
			new SelectionItem { Code = "d", Name = "Days"},
			new SelectionItem { Code = "w", Name = "Weeks"},
			new SelectionItem { Code = "m", Name = "Months"},
		};

		private TrackInfo _selectedTrack;

		private RaceClassInfo _selectedClasse;

		private int? _from;

		private int? _to;

		private int? _min;

		private int? _max;

		private int? _delay;

		private int? _hold;

		private SelectionItem _fromSelection;

		private SelectionItem _toSelection;

		/// <summary>
		/// Up to three digits followed by one unit letter, so "12w" gives the groups "12" and "w".
		/// A bare "d" also matches, but with an empty digit group.
		/// </summary>
		private const string _dateRegex = "^([0-9]{0,3})([d,w,m])$";

		public BestLaptimesTvScreenConfigurationViewModel(ITimingServiceClient timingServiceClient)
		{
			_timingServiceClient = timingServiceClient;
		}

		public IObservableCollection<TrackInfo> Tracks => _tracks;

		public IObservableCollection<RaceClassInfo> Classes => _classes;

		public SelectionItem[] FromSelections => _dateSelections;

		public SelectionItem[] ToSelections => _dateSelections;

		public SelectionItem SelectedFromSelection
		{
			get => _fromSelection;
			set
			{
				Set(ref _fromSelection, value);
				// A null or blank-code selection, such as "No restriction", also clears the count
				// so that no number is left without a unit.
				if (String.IsNullOrWhiteSpace(value?.Code))
				{
					FromValue = null;
				}
			}
		}
		
		public SelectionItem SelectedToSelection
		{
			get => _toSelection;
			set
			{
				Set(ref _toSelection, value);
				if (String.IsNullOrWhiteSpace(value?.Code))
				{
					ToValue = null;
				}
			}
		}

		public TrackInfo SelectedTrack
		{
			get => _selectedTrack;
			set => Set(ref _selectedTrack, value);
		}

		public RaceClassInfo SelectedClasse
		{
			get => _selectedClasse;
			set => Set(ref _selectedClasse, value);
		}

		public int? FromValue
		{
			get => _from;
			set => Set(ref _from, value);
		}

		public int? ToValue
		{
			get => _to;
			set => Set(ref _to, value);
		}

		public int? Max
		{
			get => _max;
			set => Set(ref _max, value);
		}

		public int? Min
		{
			get => _min;
			set => Set(ref _min, value);
		}

		public int? Delay
		{
			get => _delay;
			set => Set(ref _delay, value);
		}

		public int? Hold
		{
			get => _hold;
			set => Set(ref _hold, value);
		}

		public string BuildArgs()
		{
			// Joins the count and the unit, so FromValue 3 with "w" gives "3w"; a blank code gives
			// null. SelectedFromSelection must already be non-null, which Initialize ensures.
			var fromValue = String.IsNullOrWhiteSpace(SelectedFromSelection.Code) ? null : $"{FromValue}{SelectedFromSelection.Code}";
			
			var toValue = String.IsNullOrWhiteSpace(SelectedToSelection.Code) ? null : $"{ToValue}{SelectedToSelection.Code}";
			
			// Ids below 1, including the -1 "All" entries, are passed as null.
			return new ScreenArgsBuilder()
				.With("t", SelectedTrack?.TrackId >= 1 ? SelectedTrack.TrackId : (int?)null)
				.With("c", SelectedClasse?.RaceClassId >= 1 ? SelectedClasse.RaceClassId : (int?)null)
				.With("from", fromValue)
				.With("to", toValue)
				.With("max", Max)
				.With("min", Min)
				.With("delay", Delay)
				.With("hold", Hold)
				.Build();
		}

		public async Task Initialize(string args)
		{
			// The lists must be filled before the lookups below. If a list is still empty, First()
			// throws.
			await LoadTracks();
			
			await LoadClasses();

			var parser = new ScreenArgsParser(args);

			var trackId = parser.NullableIntVal("t");

			SelectedTrack = Tracks.FirstOrDefault(t => t.TrackId == trackId) ?? Tracks.First();

			var classId = parser.NullableIntVal("c");

			SelectedClasse = Classes.FirstOrDefault(c => c.RaceClassId == classId) ?? Classes.First();

			// "2m" parses to (2, "m"), which selects Months with FromValue 2. Missing or
			// unreadable text gives (null, ""), which selects "No restriction".
			var from = ParseDate(parser.StringVal("from"), (null, ""));

			SelectedFromSelection = FromSelections.FirstOrDefault(x => x.Code == from.Item2) ?? FromSelections[0];

			// Set after the selection, because assigning a blank-code selection clears FromValue.
			FromValue = from.Item1;

			var to = ParseDate(parser.StringVal("to"), (null, ""));

			SelectedToSelection = ToSelections.FirstOrDefault(x => x.Code == to.Item2) ?? ToSelections[0];

			ToValue = to.Item1;

			
			Min = parser.NullableIntVal("min");

			Max = parser.NullableIntVal("max");

			Delay = parser.NullableIntVal("delay");

			Hold = parser.NullableIntVal("hold");
		}

		/// <summary>
		/// Replaces Tracks only on a successful response, with the -1 "All tracks" entry first. An
		/// exception is swallowed only when tracks are already loaded; on a first load it escapes
		/// from Initialize.
		/// </summary>
		private async Task LoadTracks()
		{
			try
			{
				var response = await _timingServiceClient.GetTracks(false);

				if (response.Success)
				{
					Tracks.Clear();

					Tracks.AddRange(new[]
					{
						new TrackInfo() { TrackId = -1, Name = "All tracks" },
					}.Concat(response.Tracks));
				}
			}
			catch (Exception) when (Tracks.Count > 0)
			{
			}
		}

		/// <summary>
		/// Works like LoadTracks, but for race classes, with a -1 "All classes" entry first.
		/// </summary>
		private async Task LoadClasses()
		{
			try
			{
				var response = await _timingServiceClient.GetRaceClasses(false);

				if (response.Success)
				{
					Classes.Clear();

					Classes.AddRange(new[]
					{
						new RaceClassInfo() { RaceClassId = -1, Name = "All classes" },
					}.Concat(response.Classes));
				}
			}
			catch (Exception) when (Classes.Count > 0)
			{
			}
		}

		/// <summary>
		/// Returns defaultVal for blank text, for "0" and for text that does not match _dateRegex.
		/// Otherwise it returns the number and the unit letter. For "d", the empty digit group
		/// fails TryParse, so the default is returned.
		/// </summary>
		private (int?, string) ParseDate(string val, (int?, string) defaultVal)
		{
			if (String.IsNullOrWhiteSpace(val))
			{
				return defaultVal;
			}

			if (val == "0")
			{
				return defaultVal;
			}

			var match = System.Text.RegularExpressions.Regex.Match(val, _dateRegex);

			// Group 0 is the whole match, so groups 1 and 2 hold the count and the unit.
			if (match.Success && match.Groups.Count == 3)
			{
				var val1 = match.Groups[1];
				var val2 = match.Groups[2];

				if (Int32.TryParse(val1.Value, out var volume))
				{
					return (volume, val2.Value);
				}
			}

			return defaultVal;
		}
	}
}
