namespace Dravidor.GUI.Portable.AdvancedEditor.AuxiliaryControls
{
    /// <summary>
    /// Interaction logic for ArgumentHintPopupPresenter.xaml
    /// </summary>
    public partial class ArgumentHintPopupPresenter
    {
        /// <summary>
        /// The session shown by this popup, fixed at construction.
        /// </summary>
        public ArgumentHintSession Session { get; }

        public ArgumentHintPopupPresenter(ArgumentHintSession session)
        {
            InitializeComponent();
            Session = session;
        }
    }
}
