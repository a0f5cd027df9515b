using System;

namespace ObriNo.UI.Shell
{
    /// <summary>
    /// The state of the single line lap counter display, which can be told to show the clock.
    /// </summary>
    public class SingleLineLedDisplayViewModel : DisplayViewModel
    {
        private readonly Action _showClock;

        public SingleLineLedDisplayViewModel(Action showClock)
        {
            _showClock = showClock;
        }

        public void ShowClock()
        {
            _showClock();
        }
    }
}
