/*
 * Bottom-docked scroll-bar tray built without XAML. It creates its own AdvancedScrollBar, uses it
 * as the docked control, and shows or hides it through ShouldShow.
 */
using System.Windows;
using Dravidor.GUI.Portable.AdvancedEditor;

public class ScrollBarTrayPanel : IScrollBarAdorner, IEdgeDockedControl
{
    private readonly AdvancedScrollBar _ScrollBar;

    public AdvancedScrollBar ScrollBar => _ScrollBar;

    public ScrollBarTrayPanel()
    {
        _ScrollBar = new AdvancedScrollBar();
    }

    public FrameworkElement Control => ScrollBar;
    public PortableDirection Edge => PortableDirection.Bottom;
    public int Order => 0;

    public bool ShouldShow
    {
        set => ScrollBar.SetVisibility(value);
    }
}
