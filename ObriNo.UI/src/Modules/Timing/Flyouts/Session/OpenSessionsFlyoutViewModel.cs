/*
 * Shows a left-side flyout for picking a date and returns the choice as a task: Show opens it with
 * yesterday's date, OpenSessions completes the task with Date, and closing the flyout any other
 * way cancels it.
 */
using System;
using System.Threading.Tasks;
using ObriNo.UI.Infrastructure;
using MahApps.Metro.Controls;

namespace ObriNo.UI.Modules.Timing.Flyouts.Session
{
	public class OpenSessionsFlyoutViewModel : FlyoutBaseViewModel, IOpenSessionsFlyoutViewModel
	{
		private DateTime _date;
		private TaskCompletionSource<DateTime> _tcs;

		public OpenSessionsFlyoutViewModel()
			: base("OpenSessions", "Open Sessions", Position.Left)
		{
		}

		public Task<DateTime> Show()
		{
			_tcs = new TaskCompletionSource<DateTime>();
			Date = DateTime.Today.AddDays(-1);
			IsOpen = true;

			return _tcs.Task;
		}

		protected override void IsOpenChanged(bool isOpen)
		{
			base.IsOpenChanged(isOpen);

			if (!isOpen && _tcs != null)
			{
				_tcs.SetCanceled();
				_tcs = null;
			}
		}

		public DateTime Date
		{
			get { return _date; }
			set { Set(ref _date, value); }
		}

		public void OpenSessions()
		{
			if (_tcs != null)
			{
				// _tcs is cleared before closing, so IsOpenChanged does not cancel the already
				// completed task.
				_tcs.SetResult(Date);
				_tcs = null;
			}
			IsOpen = false;
		}
	}
}
