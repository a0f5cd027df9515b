/*
 * Holds a live TV screen's max, hold and delay numbers plus an info flag and a messages flag.
 * BuildArgs and Initialize use the same keys, with the flags under the short keys "showInf" and
 * "showMsg". Renaming a key in one method needs the same change in the other, or saved settings
 * stop loading back.
 */
using System.Threading.Tasks;
using ObriNo.Core.UI.Infrastructure;

namespace ObriNo.UI.Modules.Tv.Playlists.ScreenSettings
{
	public class LiveTvScreenConfigurationViewModel : NotifyObject, ITvScreenConfigurationViewModel
	{
		private int? _max;

		private int? _hold;

		private int? _delay;

		private bool _showInfo;

		private bool _showMessages;

		public int? Max
		{
			get => _max;
			set => Set(ref _max, value);
		}

		public int? Hold
		{
			get => _hold;
			set => Set(ref _hold, value);
		}

		public int? Delay
		{
			get => _delay;
			set => Set(ref _delay, value);
		}

		public bool ShowInfo
		{
			get => _showInfo;
			set => Set(ref _showInfo, value);
		}

		public bool ShowMessages
		{
			get => _showMessages;
			set => Set(ref _showMessages, value);
		}

		public string BuildArgs()
		{
			return new ScreenArgsBuilder()
				.With("max", Max)
				.With("hold", Hold)
				.With("delay", Delay)
				.With("showInf", ShowInfo)
				.With("showMsg", ShowMessages)
				.Build();
		}

		public Task Initialize(string args)
		{
			var parser = new ScreenArgsParser(args);

			Max = parser.NullableIntVal("max");
			
			Hold = parser.NullableIntVal("hold");
			
			Delay = parser.NullableIntVal("delay");

			// false is passed to BoolVal as the fallback for both flags.
			ShowInfo = parser.BoolVal("showInf", false);

			ShowMessages = parser.BoolVal("showMsg", false);
			
			// Completes at once, since nothing is loaded.
			return Task.FromResult(true);
		}
	}
}
