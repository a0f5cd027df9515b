/*
 * Conducts the TV tab's screens, showing only those whose Show is true, ordered by Order. The list
 * is rebuilt whenever any screen signals a visibility change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.UI.Modules.Tv.TvConfig;
using Caliburn.Micro;

namespace ObriNo.UI.Modules.Tv
{
    public class TvModuleViewModel : Conductor<ITvViewModel>.Collection.OneActive, IModule
    {
        private readonly IEnumerable<ITvViewModel> _tvViewModels;
        private readonly List<System.IDisposable> _subscriptions = new List<System.IDisposable>();

        public TvModuleViewModel(
            IEnumerable<ITvViewModel> tvViewModels)
        {
            _tvViewModels = tvViewModels;
            // This replaces the initializer's list. Each screen's VisibilityChanged emission calls
            // ReloadItems.
            _subscriptions = _tvViewModels.Select(vm => vm.VisibilityChanged.Subscribe(_ => ReloadItems())).ToList();
            ReloadItems();
        }
        
        private void ReloadItems()
        {
            Items.Clear();
            Items.AddRange(_tvViewModels.Where(m => m.Show).OrderBy(x => x.Order));
        }
        
        public string Name => "TV";
        /// <summary>
        /// Each read creates a new icon instance.
        /// </summary>
        public object Icon => new TvIconViewModel();
        public int Order => 150;
    }
}
