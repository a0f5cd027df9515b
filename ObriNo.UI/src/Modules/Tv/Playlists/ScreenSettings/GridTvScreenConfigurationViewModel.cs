/*
 * Holds a grid TV screen's delay, list-mode flag and heading. Initialize reads them from the
 * arguments string under "delay", "showAsList" and "screenHeading", and BuildArgs writes them back
 * under the same keys.
 */
using System.Threading.Tasks;
using ObriNo.Core.UI.Infrastructure;

namespace ObriNo.UI.Modules.Tv.Playlists.ScreenSettings
{
	public class GridTvScreenConfigurationViewModel : NotifyObject, ITvScreenConfigurationViewModel
	{
		private int? _delay;

		private bool _showAsList;
		
		private string _screenHeading;

		public int? Delay
		{
			get => _delay; 
			set => Set(ref _delay, value);
		}

		public bool ShowAsList
		{
			get => _showAsList; 
			set => Set(ref _showAsList, value);
		}

		public string ScreenHeading
		{
			get => _screenHeading; 
			set => Set(ref _screenHeading, value);
		}
		
		public string BuildArgs()
		{
			return new ScreenArgsBuilder()
				.With("delay", Delay)
				.With("showAsList", ShowAsList)
				.With("screenHeading", ScreenHeading)
				.Build();
		}

		public Task Initialize(string args)
		{
			var parser = new ScreenArgsParser(args);

			Delay = parser.NullableIntVal("delay");

			// false is passed to BoolVal as the fallback value.
			ShowAsList = parser.BoolVal("showAsList", false);

			ScreenHeading = parser.StringVal("screenHeading");

			// Completes at once; no data is loaded.
			return Task.FromResult(true);
		}
	}
}
