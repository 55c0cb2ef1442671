/*
 * Hosts an editable tree in a TreeListBox and maps keyboard and drag-and-drop input onto
 * IEditableTreeNode calls. The rename TextBox handlers pass AltKind values to BeginRename: Escape
 * sends CancelRename, while Return and losing focus send ApplyRename. The list's keys act on the
 * node returned by Tree.GetParent(): F2 sends StartRename and a confirmed Delete calls Commit. A
 * drag carries an IEditableTreeNode, and a drop moves it under the node found at the drop point.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MeldeTia.Trees.Presentable;

namespace Dravidor.GUI.Portable.Controls.Trees
{
    public partial class EditableTreePresenter : UserControl
    {
        public static readonly TypedProperty<ITreeNode3> TreeProperty = DependencyPropertyFactory<ITreeNode3>.RegisterFrameworkProperty<EditableTreePresenter>("Tree", null, PropertyOptions.None);
        public EditableTreePresenter()
        {
            InitializeComponent();
        }

        public ITreeNode3 Tree { get => TreeProperty.GetValue(this); set => TreeProperty.SetValue(this, value); }
        void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {

                if (!(sender is TextBox tb))
                    return;

                // Only text boxes whose data context is an editable node react, and keys other
                // than Escape and Return do nothing here.
                if (!(tb.DataContext is IEditableTreeNode nd))
                    return;


                switch (e.Key)
                {
                    case Key.Escape:

                        nd.BeginRename(AltKind.CancelRename);
                        break;

                    case Key.Return:
                        nd.BeginRename(AltKind.ApplyRename);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the node are reported instead of escaping the input handler; the
                // other key handler and the focus handler follow the same pattern.
                AppHost.ReportError(this, ex);
            }
        }

        void TreeListBox_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // The keys act on the node that Tree.GetParent() returns, not on the list's
                // selected item; if that node is not editable, F2 and Delete do nothing.
                if (!(Tree.GetParent() is IEditableTreeNode nd))
                    return;

                switch (e.Key)
                {
                    case Key.F2:
                        nd.BeginRename(AltKind.StartRename);
                        break;
                    case Key.Delete:
                        // The prompt names the node; only a confirmed delete reaches the node.
                        if (AppHost.FromElement(this, false).Messages.Confirm("Are you sure you want to delete '" + nd.Name + "'?", Dialogs.CommonMessageBoxImageType.Question))
                            nd.Commit();
                        break;
                }
            }
            catch (Exception ex)
            {
                AppHost.ReportError(this, ex);
            }
        }


        void TreeListBox_LocateDraggedItem(object sender, DragStartedEventArgs e)
        {
            // Only editable nodes start a drag, and only as a move.
            if (e.Source is IEditableTreeNode nd)
                e.SetData(nd, DragDropEffects.Move);
        }

        private void TreeListBox_DragEnter(object sender, DragEventArgs e)
        {
            // The cursor shows Move only while the payload is an editable node, which matches what
            // Drop accepts.
            if (DragDropHelpers.GetDroppedData<IEditableTreeNode>(e) != null)
                DragDropHelpers.SetDropEffect(e, DragDropEffects.Move);
            else
                DragDropHelpers.SetDropEffect(e, DragDropEffects.None);
        }

        /// <summary>
        /// The node under the drop point becomes the new parent; empty space or a non-editable item
        /// passes null to MoveTo.
        /// </summary>
        void TreeListBox_Drop(object sender, DragEventArgs e)
        {
            if (!(sender is TreeListBox lb))
                return;

            if (!(DragDropHelpers.GetDroppedData<IEditableTreeNode>(e) is IEditableTreeNode item))
                return;
            // ItemFromPosition returns the data context found under the point, measured in the
            // list's coordinates.
            var targetItem = lb.ItemFromPosition(e.GetPosition(lb));
            item.MoveTo(targetItem as IEditableTreeNode);
        }


        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {

                if (!(sender is TextBox tb))
                    return;

                if (!(tb.DataContext is IEditableTreeNode nd))
                    return;

                // Losing focus applies the rename, so clicking elsewhere keeps the typed name;
                // only Escape discards it.
                nd.BeginRename(AltKind.ApplyRename);
            }
            catch (Exception ex)
            {
                AppHost.ReportError(this, ex);
            }
        }
    }
}
