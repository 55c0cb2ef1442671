/*
 * Presents a flattened tree as a virtualized ListBox that handles tree-style input. Space raises
 * ToggleItemsChecked with the selected IFlatTreeNode items, and
 * ItemsCheckedEventArgs.ApplyCheckState sets them all to one shared state. Double-click and the
 * Right and Left keys change expansion, and the follow-up scrolling and focus work is deferred
 * through the dispatcher until the item containers are rebuilt. AllowDraggingItems switches on
 * drag support, which relays a DragStarter's DragStarted as LocateDraggedItem, and
 * ItemFromPosition maps a point to the data under it.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

using MeldeTia.Trees.Presentable;

public class ItemsCheckedEventArgs<T1> : EventArgs
{
    public readonly T1[] Items;

    public ItemsCheckedEventArgs(IEnumerable<T1> targetObjects)
    {
        // The items are copied at construction, so later changes to the source do not reach the
        // handler.
        Items = targetObjects.ToArray();
    }

    public void ApplyCheckState<T0>(Func<T0, bool?> currentStateGetter, Action<T0, bool?> stateSetter) where T0 : class
    {
        var objects = Items.OfType<T0>().ToArray();
        if (!objects.Any())
            return;

        // The first item with a definite state decides the result. For example, states null, true,
        // false give false for all three items; if every state is null, all items become true.
        var newChecked = true;
        foreach (var ob in objects)
        {

            var currentState = currentStateGetter(ob);
            if (currentState.HasValue)
            {
                newChecked = !currentState.Value;
                break;
            }
        }

        foreach (var ob in objects)
            stateSetter(ob, newChecked);
    }
}

namespace Dravidor.GUI.Portable.Controls.Trees
{
    [ContentProperty(nameof(NodeTemplate))]
    public class TreeListBox : ListBox
    {
        public static readonly TypedProperty<ITreeNode3> TreeProperty = DependencyPropertyFactory<ITreeNode3>.RegisterFrameworkProperty<TreeListBox>("Tree", null, PropertyOptions.None);
        DragStarter _DragController;

        DataTemplate _NodeTemplate;

        public TreeListBox()
        {
            SetBinding(ItemsSourceProperty, new Binding("Tree.LinearNodeCollection") { RelativeSource = new RelativeSource(RelativeSourceMode.Self)});
            SetBinding(SelectedItemProperty, new Binding("Tree.SelectedNode") { RelativeSource = new RelativeSource(RelativeSourceMode.Self) });
            VirtualizingStackPanel.SetIsVirtualizing(this, true);
            LayoutMetrics.AttachKeyDownPreview(this, DoPreviewKeyDown);
        }

        public bool AllowDraggingItems
        {
            get => _DragController != null;
            set
            {
                // Setting the current value returns early, so an existing DragStarter is kept.
                if (value == AllowDraggingItems)
                    return;
                // The old controller is disposed before any new one is made, so setting false
                // leaves the field null.
                DisposeHelper.Dispose(ref _DragController);

                if (value)
                {
                    _DragController = new DragStarter(this);
                    _DragController.DragStarted += _DragController_LocateDraggedItem;
                }
            }
        }

        public event EventHandler<ItemsCheckedEventArgs<IFlatTreeNode>> ToggleItemsChecked;
        private void _DragController_LocateDraggedItem(object sender, DragStartedEventArgs e)
        {
            // The list itself is the sender, and handlers read the dragged item from the args.
            LocateDraggedItem?.Invoke(this, e);
        }

        public event EventHandler<DragStartedEventArgs> LocateDraggedItem;

        private void DoPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (ToggleItemsChecked != null && SelectedItems != null && e.Key == Key.Space)
            {
                // Space typed into a rename TextBox stays text input.
                if (e.OriginalSource is TextBox)  //Skip renaming TextBox
                    return;
                var objects = SelectedItems.OfType<IFlatTreeNode>().ToArray();
                ToggleItemsChecked.Invoke(this, new ItemsCheckedEventArgs<IFlatTreeNode>(objects));
                // The event is marked handled so that the list's own Space handling does not act
                // on it as well.
                e.Handled = true;
            }
        }

        public DataTemplate NodeTemplate { get => _NodeTemplate;
            set
            {
                _NodeTemplate = value;
                this.ItemTemplate = new DataTemplate { VisualTree = TreeGridColumn.CreatePrimaryColumnGridTemplate(value) };
            }
        }


        public ITreeNode3 Tree { get => TreeProperty.GetValue(this); set => TreeProperty.SetValue(this, value); }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            if(e.AddedItems.Count>0)
                InvokeWhenContainersUpdated(()=> ScrollIntoView(e.AddedItems[0]));
        }


        protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            if(!e.Handled)
            {
                // The node comes from the data context of the clicked element, and nodes without
                // children ignore the double-click.
                if ((e.OriginalSource as FrameworkElement)?.DataContext is IFlatTreeNode nd)
                    if (nd.HasChildren)
                        nd.SetIsExpandedFromGUIThread(!nd.IsExpanded, ExpansionChangeSource.User);
            }
        }

        void FixKeyboardFocus()
        {
            if (SelectedItem is IFlatTreeNode nd)
            {
                // ContainerFromItem returns null when the item's container has been virtualized
                // away, and focus then stays where it was.
                var item = ItemContainerGenerator.ContainerFromItem(nd) as IInputElement;
                if (item != null)
                    Keyboard.Focus(item);
            }
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            if (SelectedItem is IFlatTreeNode nd && nd.HasChildren)
                if (e.Key == Key.Right || e.Key == Key.Left)
                {
                    // Right expands and Left collapses, and only nodes with children respond.
                    nd.SetIsExpandedFromGUIThread(e.Key == Key.Right, ExpansionChangeSource.User);

                    // Expanding or collapsing changes the item list, so focus is put back on the
                    // selected row's container afterwards.
                    InvokeWhenContainersUpdated(FixKeyboardFocus);
                }
        }

        void InvokeWhenContainersUpdated(Action a)
        {
            var target = new Action(() =>
            {
                try
                {
                    a();
                }
                catch { }

            });
            // Input priority is below Loaded and Render, so the action runs after pending layout,
            // and any exception it throws is swallowed.
            Dispatcher.BeginInvoke(target, System.Windows.Threading.DispatcherPriority.Input);
        }
        public object ItemFromPosition(Point pt)
        {
            var hitTestResult = VisualTreeHelper.HitTest(this, pt);
            if (hitTestResult == null)
                return null;
            // Over empty space, the first FrameworkElement found is part of the list itself, so
            // its inherited data context can come back instead of null.
            foreach (var el in WpfTreeHelper.GetVisualAncestors(hitTestResult.VisualHit))
                if (el is FrameworkElement fe)
                    return fe.DataContext;
            return null;
        }


    }

}
