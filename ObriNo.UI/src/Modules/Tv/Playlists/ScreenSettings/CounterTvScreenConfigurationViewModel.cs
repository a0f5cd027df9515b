/*
 * Edits a counter TV screen's font size, text colour and background colour, stored under the
 * argument keys "fs", "tc" and "bc". Initialize parses the arguments string and passes black
 * (background) and white (text) to ToColor as fallbacks. BuildArgs writes the colours back through
 * ToHtmlString. StandardColours starts empty, and nothing here fills it.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using ObriNo.UI.Extensions;
using ObriNo.Core.UI.Infrastructure;
using Xceed.Wpf.Toolkit;
using Color = System.Windows.Media.Color;
using Colors = System.Windows.Media.Colors;

namespace ObriNo.UI.Modules.Tv.Playlists.ScreenSettings
{
	public class CounterTvScreenConfigurationViewModel : NotifyObject, ITvScreenConfigurationViewModel
	{
		private int? _counterFontSize;

		private Color? _backgroundColour;

		private Color? _textColour;

		public CounterTvScreenConfigurationViewModel()
		{
			// Created once here, so the view always binds to the same collection instance.
			StandardColours = new ObservableCollection<ColorItem>();
		}
		
		public int? CounterFontSize
		{
			get => _counterFontSize; 
			set => Set(ref _counterFontSize, value);
		}

		public Color? BackgroundColour
		{
			get => _backgroundColour; 
			set => Set(ref _backgroundColour, value);
		}

		public Color? TextColour
		{
			get => _textColour; 
			set => Set(ref _textColour, value);
		}

		public ObservableCollection<ColorItem> StandardColours {get;}

		public string BuildArgs()
		{
			return new ScreenArgsBuilder()
				.With("fs", CounterFontSize)
				.With("tc", TextColour.ToHtmlString())
				.With("bc", BackgroundColour.ToHtmlString())
				.Build();
		}

		public Task Initialize(string args)
		{
			var parser = new ScreenArgsParser(args);

			CounterFontSize = parser.NullableIntVal("fs");
			
			BackgroundColour = parser.StringVal("bc").ToColor(Colors.Black);
			
			TextColour = parser.StringVal("tc").ToColor(Colors.White);
			
			// Completes at once, since nothing is loaded.
			return Task.FromResult(true);
		}
	}
}
