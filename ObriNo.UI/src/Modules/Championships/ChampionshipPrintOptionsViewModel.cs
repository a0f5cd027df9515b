/*
 * Print options with a single compressed-layout flag, which Initialize resets to false, and
 * IsValid is always true.
 */
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.CommonViews.Flyouts;
using ObriNo.UI.Infrastructure;
using Caliburn.Micro;

using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;

namespace ObriNo.UI.Modules.Championships
{
	public class ChampionshipPrintOptionsViewModel : NotifyObject, IPrintOptions
	{
		private bool _compressed;

		public Task Initialize()
		{
			Compressed = false;

			// Finishes at once; the work is synchronous.
			return Task.FromResult(true);
		}

		public bool Compressed
		{
			get { return _compressed; }
			set { Set(ref _compressed, value); }
		}

		public bool IsValid => true;
	}
}
