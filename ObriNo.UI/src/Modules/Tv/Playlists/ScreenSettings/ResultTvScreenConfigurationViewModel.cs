/*
 * Holds a result TV screen's delay and heading. Initialize reads them from the arguments string
 * under "delay" and "screenHeading", and BuildArgs writes them back under the same keys, so the
 * two methods must stay in step.
 */
using System.Threading.Tasks;
using ObriNo.Core.UI.Infrastructure;

namespace ObriNo.UI.Modules.Tv.Playlists.ScreenSettings
{
	public class ResultTvScreenConfigurationViewModel : NotifyObject, ITvScreenConfigurationViewModel
	{
		private int? _delay;
		
		private string _screenHeading;

		public int? Delay
		{
			get => _delay; 
			set => Set(ref _delay, value);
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
				.With("screenHeading", ScreenHeading)
				.Build();
		}

		public Task Initialize(string args)
		{
			var parser = new ScreenArgsParser(args);

			Delay = parser.NullableIntVal("delay");

			ScreenHeading = parser.StringVal("screenHeading");

			// Completes at once; no data is loaded.
			return Task.FromResult(true);
		}
	}
}
