/*
 * Conducts the tools view models as one-active items, keeping only those whose Show is true,
 * sorted by Order, and rebuilding that list whenever any tool raises VisibilityChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Disposables;
using Caliburn.Micro;

namespace ObriNo.UI.Modules.Tools;

public class ToolsModuleViewModel:Conductor<IToolsViewModel>.Collection.OneActive, IModule
{
    private readonly IEnumerable<IToolsViewModel> _toolsViewModels;
    private readonly List<IDisposable> _subscriptions = new();

    public ToolsModuleViewModel(IEnumerable<IToolsViewModel> toolsViewModels)
    {
        _toolsViewModels = toolsViewModels;
        // A visibility signal from any tool rebuilds the whole list.
        _subscriptions= _toolsViewModels.Select(
            vm=>vm.VisibilityChanged.Subscribe(x=>ReloadItems())).ToList();
        ReloadItems();
    }

    private void ReloadItems()
    {
        // Clearing first prevents duplicates; shown tools with Order 2 and 1 end up as 1, then 2.
        Items.Clear();
        Items.AddRange(_toolsViewModels.Where(m=>m.Show).OrderBy(x=>x.Order));
    }

    public string Name => "Tools";
    public object Icon => new ToolsIconViewModel();

    public int Order { get;  } = 90;
}
