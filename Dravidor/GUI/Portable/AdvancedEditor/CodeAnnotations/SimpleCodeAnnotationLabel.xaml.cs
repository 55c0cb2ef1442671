/*
 * Shows a click-handler object as the content of the XAML-defined button and, when Link_Clicked
 * runs, asks that object to handle the click. Any exception the handler throws is passed to
 * AppHost.ReportError with this control as the source, so it does not leave the event handler.
 * Three brush dependency properties for the normal, hover and pushed states are registered with a
 * null default and no options, and the code here only stores and reads them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Dravidor.GUI.Portable.AdvancedEditor.CodeAnnotations;

namespace Dravidor.GUI.Portable.AdvancedEditor.CodeAnnotations
{
    public partial class SimpleCodeAnnotationLabel : UserControl
    {
        public bool HighlightLink { get; set; } = true;

        private readonly IClickHandler _Content;

        /// <summary>
        /// InitializeComponent has to run first because it creates button; the same object is also
        /// kept in _Content so the click path can reach it without reading it back from the button.
        /// </summary>
        public SimpleCodeAnnotationLabel(IClickHandler content)
        {
            InitializeComponent();
            button.Content = content;
            _Content = content;
        }

        public static readonly TypedProperty<Brush> NormalColorProperty =
            DependencyPropertyFactory<Brush>.RegisterFrameworkProperty<SimpleCodeAnnotationLabel>(nameof(NormalColor), null, PropertyOptions.None);

        public Brush NormalColor
        {
            get
            {
                return NormalColorProperty.GetValue(this);
            }
            set
            {
                NormalColorProperty.SetValue(this, value);
            }
        }

        public static readonly TypedProperty<Brush> HoverColorProperty =
            DependencyPropertyFactory<Brush>.RegisterFrameworkProperty<SimpleCodeAnnotationLabel>(nameof(HoverColor), null, PropertyOptions.None);

        public Brush HoverColor
        {
            get
            {
                return HoverColorProperty.GetValue(this);
            }
            set
            {
                HoverColorProperty.SetValue(this, value);
            }
        }

        public static readonly TypedProperty<Brush> PushedColorProperty =
            DependencyPropertyFactory<Brush>.RegisterFrameworkProperty<SimpleCodeAnnotationLabel>(nameof(PushedColor), null, PropertyOptions.None);

        public Brush PushedColor
        {
            get
            {
                return PushedColorProperty.GetValue(this);
            }
            set
            {
                PushedColorProperty.SetValue(this, value);
            }
        }

        private void Link_Clicked(object sender, RoutedEventArgs e)
        {
            try
            {
                // A null content makes the click a no-op.
                _Content?.HandleClickOrThrow();
            }
            catch (Exception ex)
            {
                AppHost.ReportError(this, ex);
            }
        }

        protected override Size MeasureOverride(Size constraint)
        {
            return base.MeasureOverride(constraint);
        }
    }
}
