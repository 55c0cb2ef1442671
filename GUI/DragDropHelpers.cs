/*
 * Thin wrappers over WPF drag and drop for starting a drag and for reading data and setting
 * effects in drop events.
 */
using System;
using System.Windows;

public static class DragDropHelpers
{
    /// <summary>
    /// With a type, the value is wrapped in a DataObject under that type's format, which lets
    /// GetDroppedData with the same type find it. DoDragDrop blocks until the drag ends.
    /// </summary>
    public static void StartDragOperation(DependencyObject self, System.Windows.Input.MouseEventArgs src, object value, DragDropEffects effects, Type type = null)
    {
        if(type != null)
            DragDrop.DoDragDrop(self, new DataObject(type, value), effects);
        else
            DragDrop.DoDragDrop(self, value, effects);
    }

    public static object GetDragSource(this DragEventArgs self) => self.Source;

    public static T GetDroppedData<T>(this DragEventArgs self) where T: class
    {
        // Yields null when there is no data or the data is not a T.
        return self.Data?.GetData(typeof(T)) as T;
    }

    public static void SetDropEffect(this DragEventArgs self, DragDropEffects effects) => self.Effects = effects;
}
