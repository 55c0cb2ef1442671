/*
 * Wraps an annotation content model and acts as a click handler for it: a click reaches the
 * model's OnClick only when the model is an IClickableAnnotationModel, and otherwise does nothing.
 */
using System.Windows;
using System.Windows.Controls;
using Dravidor.GUI.Portable.AdvancedEditor.CodeAnnotations;

namespace Dravidor.GUI.Portable.AdvancedEditor.CodeAnnotations
{
    public partial class TrailingCodeAnnotationContent : UserControl, IClickHandler
    {
        public TrailingCodeAnnotationContent(ICodeAnnotationContentModel m)
        {
            Model = m;
            InitializeComponent();
        }
        public ICodeAnnotationContentModel Model { get; }
        public void HandleClickOrThrow()
        {
            if (Model is IClickableAnnotationModel ce)
                ce.OnClick();
        }

        protected override Size MeasureOverride(Size constraint)
        {
            return base.MeasureOverride(constraint);
        }
    }
}
