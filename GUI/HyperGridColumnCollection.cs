/*
 * An observable list of grid columns, adding nothing to ObservableCollection.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls.Primitives;
using Dravidor.GUI.Portable.Controls.HyperGrid;

public class HyperGridColumnCollection : ObservableCollection<HyperGridColumn>
{
}
