// Stand-in for GongSolutions.Wpf.DragDrop (not served here): the handler interfaces a view model
// implements to take part in a drag and drop, what they are told about it, and the default drag
// handler, which drags the item under the pointer.
using System;
using System.Collections;
using System.Windows;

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

    public static class DragDrop
    {
        public static IDragSource DefaultDragHandler { get; } = new DefaultDragHandler();
    }
}
