// Stand-in for GongSolutions.Wpf.DragDrop (not served here): the handler interfaces a view model
// implements to take part in a drag and drop, what they are told about it, the default drag
// handler, which drags the item under the pointer, and the attached properties that make an items
// control a drag source (pressing an item and moving past the system drag distance asks its
// DragHandler) or a drop target (its DropHandler is told the item under the pointer and where in
// the list a drop lands; the adorner it asks for is not drawn).
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("urn:gong-wpf-dragdrop", "GongSolutions.Wpf.DragDrop")]

namespace GongSolutions.Wpf.DragDrop
{
    public interface IDragInfo
    {
        object SourceItem { get; }

        object Data { get; set; }

        DragDropEffects Effects { get; set; }
    }

    public interface IDropInfo
    {
        object Data { get; }

        object TargetItem { get; }

        IEnumerable TargetCollection { get; }

        int InsertIndex { get; }

        Type DropTargetAdorner { get; set; }

        DragDropEffects Effects { get; set; }
    }

    public interface IDragSource
    {
        void StartDrag(IDragInfo dragInfo);

        bool CanStartDrag(IDragInfo dragInfo);

        void Dropped(IDropInfo dropInfo);

        void DragCancelled();

        bool TryCatchOccurredException(Exception exception);
    }

    public interface IDropTarget
    {
        void DragOver(IDropInfo dropInfo);

        void Drop(IDropInfo dropInfo);
    }

    /// <summary>
    /// The adorners a drop target shows; Highlight marks the item under the pointer.
    /// </summary>
    public static class DropTargetAdorners
    {
        public static Type Highlight => typeof(DropTargetHighlightAdorner);
    }

    public class DropTargetHighlightAdorner
    {
    }

    public class DefaultDragHandler : IDragSource
    {
        /// <summary>
        /// Drags the source item, allowing a copy or a move.
        /// </summary>
        public virtual void StartDrag(IDragInfo dragInfo)
        {
            dragInfo.Data = dragInfo.SourceItem;
            dragInfo.Effects = dragInfo.Data != null ? DragDropEffects.Copy | DragDropEffects.Move : DragDropEffects.None;
        }

        public virtual bool CanStartDrag(IDragInfo dragInfo)
        {
            return true;
        }

        public virtual void Dropped(IDropInfo dropInfo)
        {
        }

        public virtual void DragCancelled()
        {
        }

        public virtual bool TryCatchOccurredException(Exception exception)
        {
            return false;
        }
    }

    internal class DragInfo : IDragInfo
    {
        public object SourceItem { get; set; }

        public object Data { get; set; }

        public DragDropEffects Effects { get; set; }
    }

    internal class DropInfo : IDropInfo
    {
        public object Data { get; set; }

        public object TargetItem { get; set; }

        public IEnumerable TargetCollection { get; set; }

        public int InsertIndex { get; set; }

        public Type DropTargetAdorner { get; set; }

        public DragDropEffects Effects { get; set; }
    }

    public static class DragDrop
    {
        public static IDragSource DefaultDragHandler { get; } = new DefaultDragHandler();

        public static readonly DependencyProperty IsDragSourceProperty =
            DependencyProperty.RegisterAttached("IsDragSource", typeof(bool), typeof(DragDrop), new PropertyMetadata(false, OnIsDragSourceChanged));

        public static readonly DependencyProperty IsDropTargetProperty =
            DependencyProperty.RegisterAttached("IsDropTarget", typeof(bool), typeof(DragDrop), new PropertyMetadata(false, OnIsDropTargetChanged));

        public static readonly DependencyProperty DragHandlerProperty =
            DependencyProperty.RegisterAttached("DragHandler", typeof(IDragSource), typeof(DragDrop));

        public static readonly DependencyProperty DropHandlerProperty =
            DependencyProperty.RegisterAttached("DropHandler", typeof(IDropTarget), typeof(DragDrop));

        private static Point _dragStart;
        private static object _pressedItem;
        private static object _dragData;
        private static DropInfo _dropInfo;

        public static bool GetIsDragSource(DependencyObject d)
        {
            return (bool)d.GetValue(IsDragSourceProperty);
        }

        public static void SetIsDragSource(DependencyObject d, bool value)
        {
            d.SetValue(IsDragSourceProperty, value);
        }

        public static bool GetIsDropTarget(DependencyObject d)
        {
            return (bool)d.GetValue(IsDropTargetProperty);
        }

        public static void SetIsDropTarget(DependencyObject d, bool value)
        {
            d.SetValue(IsDropTargetProperty, value);
        }

        public static IDragSource GetDragHandler(DependencyObject d)
        {
            return (IDragSource)d.GetValue(DragHandlerProperty);
        }

        public static void SetDragHandler(DependencyObject d, IDragSource value)
        {
            d.SetValue(DragHandlerProperty, value);
        }

        public static IDropTarget GetDropHandler(DependencyObject d)
        {
            return (IDropTarget)d.GetValue(DropHandlerProperty);
        }

        public static void SetDropHandler(DependencyObject d, IDropTarget value)
        {
            d.SetValue(DropHandlerProperty, value);
        }

        private static void OnIsDragSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs args)
        {
            if ((bool)args.NewValue)
            {
                ((UIElement)d).PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
                ((UIElement)d).PreviewMouseMove += OnPreviewMouseMove;
            }
        }

        private static void OnIsDropTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs args)
        {
            ((UIElement)d).AllowDrop = (bool)args.NewValue;
            if ((bool)args.NewValue)
            {
                ((UIElement)d).DragEnter += OnDragOver;
                ((UIElement)d).DragOver += OnDragOver;
                ((UIElement)d).Drop += OnDrop;
            }
        }

        private static void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _dragStart = e.GetPosition((ItemsControl)sender);
            _pressedItem = ItemAt((ItemsControl)sender, _dragStart, out _);
        }

        /// <summary>
        /// Starts the drag of the pressed item once the pointer has moved past the system drag
        /// distance, unless a text box holds the mouse to select its text. The handler is asked
        /// whether and what to drag, then told whether the drag was dropped or cancelled.
        /// </summary>
        private static void OnPreviewMouseMove(object sender, MouseEventArgs e)
        {
            var offset = e.GetPosition((ItemsControl)sender) - _dragStart;
            if (e.LeftButton != MouseButtonState.Pressed || Mouse.Captured is TextBoxBase)
            {
                _pressedItem = null;
            }
            if (_pressedItem == null || (Math.Abs(offset.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(offset.Y) < SystemParameters.MinimumVerticalDragDistance))
            {
                return;
            }

            var dragInfo = new DragInfo { SourceItem = _pressedItem };
            var handler = GetDragHandler((DependencyObject)sender) ?? DefaultDragHandler;
            _pressedItem = null;
            if (!handler.CanStartDrag(dragInfo))
            {
                return;
            }

            try
            {
                handler.StartDrag(dragInfo);
                _dragData = dragInfo.Data;
                var effects = _dragData == null ? DragDropEffects.None : System.Windows.DragDrop.DoDragDrop((DependencyObject)sender, _dragData, dragInfo.Effects);
                if (effects == DragDropEffects.None)
                {
                    handler.DragCancelled();
                }
                else
                {
                    handler.Dropped(_dropInfo);
                }
            }
            catch (Exception exception) when (handler.TryCatchOccurredException(exception))
            {
            }
            finally
            {
                _dragData = null;
                _dropInfo = null;
            }
        }

        private static void OnDragOver(object sender, DragEventArgs e)
        {
            var dropInfo = DropInfoAt((ItemsControl)sender, e);
            GetDropHandler((DependencyObject)sender)?.DragOver(dropInfo);
            e.Effects = dropInfo.Effects;
            e.Handled = true;
        }

        private static void OnDrop(object sender, DragEventArgs e)
        {
            _dropInfo = DropInfoAt((ItemsControl)sender, e);
            GetDropHandler((DependencyObject)sender)?.Drop(_dropInfo);
            e.Handled = true;
        }

        /// <summary>
        /// Only a drag started by a drag source here carries data; any other drag has none.
        /// </summary>
        private static DropInfo DropInfoAt(ItemsControl itemsControl, DragEventArgs e)
        {
            var targetItem = ItemAt(itemsControl, e.GetPosition(itemsControl), out var insertIndex);
            return new DropInfo { Data = _dragData, TargetItem = targetItem, TargetCollection = itemsControl.ItemsSource, InsertIndex = insertIndex };
        }

        /// <summary>
        /// The item under the point, or null; an item dropped there goes before it over its upper
        /// half, after it over its lower half, and at the end of the list where there is no item.
        /// </summary>
        private static object ItemAt(ItemsControl itemsControl, Point point, out int insertIndex)
        {
            var hit = VisualTreeHelper.HitTest(itemsControl, point)?.VisualHit;
            if (!(hit != null && ItemsControl.ContainerFromElement(itemsControl, hit) is FrameworkElement container))
            {
                insertIndex = itemsControl.Items.Count;
                return null;
            }

            insertIndex = itemsControl.ItemContainerGenerator.IndexFromContainer(container);
            if (itemsControl.TranslatePoint(point, container).Y > container.ActualHeight / 2)
            {
                insertIndex++;
            }
            return itemsControl.ItemContainerGenerator.ItemFromContainer(container);
        }
    }
}
