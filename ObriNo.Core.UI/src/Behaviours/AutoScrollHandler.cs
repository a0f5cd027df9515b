using System;
using System.Collections;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;

namespace ObriNo.Core.UI.Behaviours;

/// <summary>
/// Keeps an ItemsControl scrolled to new items: it mirrors the control's ItemsSource through a
/// binding, listens for collection changes and queues scrolling as background dispatcher work.
/// Scrolling is skipped while the mouse is over the control, a context menu is open or
/// SuspendScroll is set. Dispose removes the event hooks and the binding made in the constructor.
/// </summary>
public class AutoScrollHandler : DependencyObject, IDisposable
{
    /// <summary>
    /// Bound to the target's ItemsSource in the constructor; its change callback moves the
    /// CollectionChanged subscription from the old collection to the new one.
    /// </summary>
    public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(AutoScrollHandler),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.None,
                ItemsSourcePropertyChanged));

    private readonly ItemsControl _target;
    private ScrollViewer _scrollViewer;

    private bool _isContextMenuOpen;
    /// <summary>
    /// True while a queued scroll has not yet run, so a burst of collection changes queues only one
    /// scroll when a ScrollViewer is known.
    /// </summary>
    private bool _scrollPending;
    private object _mustShowItem;

    public AutoScrollHandler(ItemsControl target)
    {
        _target = target;
        _target.ContextMenuOpening += OnContextMenuOpened;
        _target.ContextMenuClosing += OnContextMenuClosed;
        _target.Loaded += OnControlLoaded;

        // Loaded does not fire again for a control that is already loaded, so the ScrollViewer
        // lookup runs here directly.
        if (_target.IsLoaded)
        {
            OnControlLoaded(_target, new RoutedEventArgs());
        }

        // The path is resolved on the target control, so this property follows whatever collection
        // the control currently shows.
        var binding = new Binding(nameof(ItemsSource)) { Source = _target };
        BindingOperations.SetBinding(this, ItemsSourceProperty, binding);
    }

    public void OnContextMenuOpened(object sender, ContextMenuEventArgs args)
    {
        var source = args.OriginalSource as DependencyObject;
        if (source == null)
        {
            return;
        }

        var element = source as FrameworkElement;
        // Walks up the visual tree from the clicked element to the first FrameworkElement that has
        // a ContextMenu; if none is found, source ends as null and the flag is set false.
        while (source != null && (element == null || element.ContextMenu == null))
        {
            try
            {
                source = VisualTreeHelper.GetParent(source);
                element = source as FrameworkElement;
            }
            catch (Exception)
            {
                // VisualTreeHelper.GetParent throws for sources that are not visuals; that is
                // treated as no menu found.
                source = null;
                element = null;
            }
        }

        _isContextMenuOpen = element != null && element.ContextMenu != null;
    }

    public void OnContextMenuClosed(object sender, ContextMenuEventArgs args)
    {
        _isContextMenuOpen = false;
    }

    private void OnControlLoaded(object sender, RoutedEventArgs args)
    {
        // Reset the scroll viewer in case the UI got changed
        try
        {
            // Only the first visual child is checked: a ScrollViewer itself, or one held by a
            // Decorator; any other child leaves _scrollViewer unchanged, and a control with no
            // children throws, which is swallowed.
            var sourceElement = VisualTreeHelper.GetChild(_target, 0);
            switch (sourceElement)
            {
                case ScrollViewer viewer:
                    _scrollViewer = viewer;
                    break;
                case Decorator decorator:
                    _scrollViewer = decorator.Child as ScrollViewer;
                    break;
            }
        }
        catch (Exception)
        {
            // ignored
        }
    }

    public void Dispose()
    {
        _target.ContextMenuOpening -= OnContextMenuOpened;
        _target.ContextMenuClosing -= OnContextMenuClosed;
        _target.Loaded -= OnControlLoaded;
        // Clearing the binding returns ItemsSource to its null default, so the change callback
        // unsubscribes from the last collection.
        BindingOperations.ClearBinding(this, ItemsSourceProperty);
    }

    public IEnumerable ItemsSource
    {
        get => (IEnumerable)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public bool SuspendScroll { get; set; }

    /// <summary>
    /// Setting this records the item that queued scrolls show instead of the end, and tries to show
    /// it at once.
    /// </summary>
    public object MustShowItem
    {
        get => _mustShowItem;
        set
        {
            _mustShowItem = value;
            EnsureVisible(value);
        }
    }

    /// <summary>
    /// Receives the NewItems of each change, which is null for removes and resets; returning false
    /// skips scrolling for that change.
    /// </summary>
    public Func<IEnumerable, bool> ShouldScroll { get; set; }

    private static void ItemsSourcePropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
    {
        ((AutoScrollHandler)o).ItemsSourceChanged((IEnumerable)e.OldValue, (IEnumerable)e.NewValue);
    }

    private void ItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
    {
        if (oldValue is INotifyCollectionChanged oldIncc)
        {
            oldIncc.CollectionChanged -= CollectionCollectionChanged;
        }

        if (newValue is INotifyCollectionChanged newIncc)
        {
            newIncc.CollectionChanged += CollectionCollectionChanged;
        }
    }

    private void CollectionCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        // && binds tighter than ||, so ShouldScroll is asked only when it is set.
        if (_target.IsMouseOver || _isContextMenuOpen || SuspendScroll ||
            ShouldScroll != null && !ShouldScroll.Invoke(e.NewItems))
        {
            return;
        }

        if (_scrollViewer != null)
        {
            if (!_scrollPending)
            {
                _scrollPending = true;
                // Background priority runs the scroll after pending layout, so containers for the
                // new items can exist.
                _target.Dispatcher.BeginInvoke(
                    DispatcherPriority.Background, new Action(() =>
                    {
                        if (MustShowItem == null)
                        {
                            ScrollToEnd();
                        }
                        else
                        {
                            EnsureVisible(MustShowItem);
                        }
                        _scrollPending = false;
                    }));
            }
        }
        else
        {
            // Without a ScrollViewer each change queues its own call, with no pending flag, aimed
            // at the last added item or, when the change carries no new items, the collection's
            // last element.
            var oc = sender as IEnumerable;
            _target.Dispatcher.BeginInvoke(
                DispatcherPriority.Background, new Action(() =>
                {
                    object item = null;
                    if (e.NewItems != null && e.NewItems.Count > 0)
                    {
                        item = e.NewItems[e.NewItems.Count - 1];
                    }
                    else if (oc != null)
                    {
                        item = oc.Cast<object>().LastOrDefault();
                    }

                    EnsureVisible(item);
                }));
        }
    }

    private void ScrollToEnd()
    {
        if (ListViewAutoScroll.GetScrollDirection(_target) == Orientation.Horizontal)
        {
            _scrollViewer?.ScrollToBottom();
        }
        else
        {
            _scrollViewer?.ScrollToRightEnd();
        }
    }

    private void EnsureVisible(object item)
    {
        if (_target.IsMouseOver || _isContextMenuOpen || SuspendScroll)
        {
            return;
        }

        if (item != null)
        {
            // Containers for new or virtualized items may not exist yet; a forced layout pass can
            // generate them.
            if (_target.ItemContainerGenerator.ContainerFromItem(item) is not FrameworkElement container)
            {
                _target.UpdateLayout();
                container = _target.ItemContainerGenerator.ContainerFromItem(item) as FrameworkElement;
            }

            if (container == null)
            {
                // When no container can be made, it falls back to scrolling to the end and, for a
                // ListBox, to ScrollIntoView, which can generate the container itself.
                _target.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(ScrollToEnd));
                if (_target is ListBox list)
                {
                    _target.Dispatcher.BeginInvoke(
                        DispatcherPriority.Background, new Action(() => list.ScrollIntoView(item)));
                }
            }
            else if (_scrollViewer != null)
            {
                // Top-left corner of the container in the viewer's coordinates, added below to the
                // current offset to get an absolute offset.
                var pos = container.TransformToVisual(_scrollViewer).Transform(new Point(0, 0));
                if (ListViewAutoScroll.GetScrollDirection(_target) == Orientation.Horizontal)
                {
                    // Leaves about two item heights before the item: offset 100, pos.Y 50 and
                    // height 20 give Floor(100 + 50 - 40) = 110.
                    var y = Math.Floor(_scrollViewer.VerticalOffset + pos.Y - container.ActualHeight * 2);
                    _scrollViewer.ScrollToVerticalOffset(y);
                }
                else
                {
                    // Leaves one item width before it: offset 0, pos.X 300 and width 80 give 220.
                    var x = Math.Floor(_scrollViewer.HorizontalOffset + pos.X - container.ActualWidth);
                    _scrollViewer.ScrollToHorizontalOffset(x);
                }
            }
            else
            {
                // With no known ScrollViewer, BringIntoView lets an enclosing scrolling element
                // handle the container, again deferred to Background priority.
                _target.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(container.BringIntoView));
            }
        }
    }
}
