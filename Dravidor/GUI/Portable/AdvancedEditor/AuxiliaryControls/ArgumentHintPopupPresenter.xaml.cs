/*
 * Code-behind for a XAML popup; it builds the XAML content and keeps the hint state passed to its
 * constructor in Session.
 */
namespace Dravidor.GUI.Portable.AdvancedEditor.AuxiliaryControls
{
    /// <summary>
    /// Interaction logic for ArgumentHintPopupPresenter.xaml
    /// </summary>
    public partial class ArgumentHintPopupPresenter
    {
        public IEditorHintState Session { get; }

        public ArgumentHintPopupPresenter(IEditorHintState session)
        {
            InitializeComponent();
            Session = session;
        }
    }
}
