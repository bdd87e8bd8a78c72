// Stand-in for GongSolutions.Wpf.DragDrop (not served here): the drop contract and the default
// handler that moves the dragged item inside the target collection. Free of WPF types, so the
// view models that derive from it load without a UI.
using System.Collections;

namespace GongSolutions.Wpf.DragDrop
{
    public interface IDropInfo
    {
        /// <summary>The dragged item.</summary>
        object Data { get; }
        /// <summary>The collection shown by the control under the pointer.</summary>
        IEnumerable TargetCollection { get; }
        /// <summary>The position in TargetCollection the item is dropped before.</summary>
        int InsertIndex { get; }
        /// <summary>Set by DragOver: whether a drop here is accepted.</summary>
        bool IsDropAllowed { get; set; }
    }

    public interface IDropTarget
    {
        void DragOver(IDropInfo dropInfo);
        void Drop(IDropInfo dropInfo);
    }

    public class DefaultDropHandler : IDropTarget
    {
        /// <summary>Accepts a drop of an item of the target collection.</summary>
        public virtual void DragOver(IDropInfo dropInfo)
        {
            dropInfo.IsDropAllowed = dropInfo.TargetCollection is IList list && list.Contains(dropInfo.Data);
        }

        /// <summary>Moves the dragged item to the insert index inside the target collection.</summary>
        public virtual void Drop(IDropInfo dropInfo)
        {
            if (!(dropInfo.TargetCollection is IList list) || !list.Contains(dropInfo.Data))
                return;
            int oldIndex = list.IndexOf(dropInfo.Data);
            int newIndex = dropInfo.InsertIndex;
            if (newIndex > oldIndex) newIndex--;
            if (newIndex < 0) newIndex = 0;
            if (newIndex == oldIndex) return;
            list.RemoveAt(oldIndex);
            list.Insert(newIndex > list.Count ? list.Count : newIndex, dropInfo.Data);
        }
    }
}
