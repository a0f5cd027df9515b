using System;
using System.Collections.Generic;
using RaceManagement.Core.Model.Display;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Displays
{
    /// <summary>
    /// Keeps one running display for each stored display setting.
    /// </summary>
    public interface IDisplayManager : IDisposable
    {
        /// <summary>
        /// Each stored display setting with the display running it.
        /// </summary>
        IEnumerable<Tuple<TimingDisplayBase, IDisplay>> Displays { get; }

        /// <summary>
        /// Builds the displays from the stored settings, replacing any built before.
        /// </summary>
        void Initialize();

        /// <summary>
        /// Stores the display setting and applies it to its running display.
        /// </summary>
        void Save(TimingDisplayBase display);
    }
}
