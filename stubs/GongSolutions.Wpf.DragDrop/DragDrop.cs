// Stand-in for GongSolutions.Wpf.DragDrop (not served here): the attached properties that make an
// ItemsControl a drag source and a drop target whose drop handler decides and performs the drop.
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

[assembly: XmlnsDefinition("urn:gong-wpf-dragdrop", "GongSolutions.Wpf.DragDrop")]

namespace GongSolutions.Wpf.DragDrop
{
    public static class DragDrop
    {
        private const string Format = "GongSolutions.Wpf.DragDrop";
        private static Point dragStart;
        private static object draggedItem;

        public static readonly DependencyProperty IsDragSourceProperty = DependencyProperty.RegisterAttached(
            "IsDragSource", typeof(bool), typeof(DragDrop), new PropertyMetadata(false, OnIsDragSourceChanged));
        public static readonly DependencyProperty IsDropTargetProperty = DependencyProperty.RegisterAttached(
            "IsDropTarget", typeof(bool), typeof(DragDrop), new PropertyMetadata(false, OnIsDropTargetChanged));
        public static readonly DependencyProperty DropHandlerProperty = DependencyProperty.RegisterAttached(
            "DropHandler", typeof(IDropTarget), typeof(DragDrop));

        public static bool GetIsDragSource(UIElement element) => (bool)element.GetValue(IsDragSourceProperty);
        public static void SetIsDragSource(UIElement element, bool value) => element.SetValue(IsDragSourceProperty, value);
        public static bool GetIsDropTarget(UIElement element) => (bool)element.GetValue(IsDropTargetProperty);
        public static void SetIsDropTarget(UIElement element, bool value) => element.SetValue(IsDropTargetProperty, value);
        public static IDropTarget GetDropHandler(UIElement element) => (IDropTarget)element.GetValue(DropHandlerProperty);
        public static void SetDropHandler(UIElement element, IDropTarget value) => element.SetValue(DropHandlerProperty, value);

        private static void OnIsDragSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (ItemsControl)d;
            control.PreviewMouseLeftButtonDown -= OnMouseDown;
            control.PreviewMouseMove -= OnMouseMove;
            if ((bool)e.NewValue)
            {
                control.PreviewMouseLeftButtonDown += OnMouseDown;
                control.PreviewMouseMove += OnMouseMove;
            }
        }

        private static void OnIsDropTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (ItemsControl)d;
            control.AllowDrop = (bool)e.NewValue;
            control.DragOver -= OnDragOver;
            control.Drop -= OnDrop;
            if ((bool)e.NewValue)
            {
                control.DragOver += OnDragOver;
                control.Drop += OnDrop;
            }
        }

        private static DependencyObject ContainerAt(ItemsControl control, object source)
        {
            return source is DependencyObject element ? ItemsControl.ContainerFromElement(control, element) : null;
        }

        private static void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            var control = (ItemsControl)sender;
            DependencyObject container = ContainerAt(control, e.OriginalSource);
            draggedItem = container == null ? null : control.ItemContainerGenerator.ItemFromContainer(container);
            dragStart = e.GetPosition(control);
        }

        private static void OnMouseMove(object sender, MouseEventArgs e)
        {
            var control = (ItemsControl)sender;
            Vector moved = e.GetPosition(control) - dragStart;
            if (draggedItem == null || e.LeftButton != MouseButtonState.Pressed
                || (System.Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance
                    && System.Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance))
                return;
            object item = draggedItem;
            draggedItem = null;
            // In this stub only the one item under the pointer is dragged, whereas the library can
            // also drag all the selected items of a multi-selection control together.
            System.Windows.DragDrop.DoDragDrop(control, new DataObject(Format, item), DragDropEffects.Move);
        }

        /// <summary>
        /// In this stub only the horizontal position inside the item decides the insert index,
        /// whereas the library also works out vertically stacked items from the items panel's
        /// orientation and then uses the vertical position.
        /// </summary>
        private static DropInfo CreateDropInfo(ItemsControl control, DragEventArgs e)
        {
            int index = control.Items.Count;
            if (ContainerAt(control, e.OriginalSource) is FrameworkElement container)
            {
                index = control.ItemContainerGenerator.IndexFromContainer(container);
                // Past the middle of the item the drop goes after it (items flow left to right).
                if (e.GetPosition(container).X > container.ActualWidth / 2) index++;
            }
            return new DropInfo(e.Data.GetData(Format), control.ItemsSource ?? control.Items, index);
        }

        private static IDropTarget HandlerOf(ItemsControl control)
        {
            return GetDropHandler(control) ?? new DefaultDropHandler();
        }

        private static void OnDragOver(object sender, DragEventArgs e)
        {
            var control = (ItemsControl)sender;
            DropInfo info = CreateDropInfo(control, e);
            HandlerOf(control).DragOver(info);
            e.Effects = info.IsDropAllowed ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        }

        private static void OnDrop(object sender, DragEventArgs e)
        {
            var control = (ItemsControl)sender;
            DropInfo info = CreateDropInfo(control, e);
            if (info.Data != null) HandlerOf(control).Drop(info);
            e.Handled = true;
        }

        private class DropInfo : IDropInfo
        {
            public DropInfo(object data, IEnumerable targetCollection, int insertIndex)
            {
                Data = data;
                TargetCollection = targetCollection;
                InsertIndex = insertIndex;
            }

            public object Data { get; }
            public IEnumerable TargetCollection { get; }
            public int InsertIndex { get; }
            public bool IsDropAllowed { get; set; }
        }
    }
}
