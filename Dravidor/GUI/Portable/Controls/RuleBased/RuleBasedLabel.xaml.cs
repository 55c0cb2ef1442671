/*
 * Code-behind for a label that pairs a rule-based image with text. The text shown is the Text
 * property when it is set, otherwise the Text of the rule the image matched. The image's
 * rule-change handler stores the rule and rebuilds the text, and setting Text rebuilds it
 * directly. Value, Rules, ImageMargin (default right margin 5) and ImageSize (default 16) are
 * declared here but not read by this code.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Dravidor.GUI.Portable.Controls.RuleBased
{
    /// <summary>
    /// Interaction logic for RuleBasedLabel.xaml
    /// </summary>
    [ContentProperty("Rules")]
    public partial class RuleBasedLabel : UserControl
    {
        public RuleBasedLabel()
        {
            InitializeComponent();
        }

        public object Value { get { return ValueProperty.GetValue(this); } set { ValueProperty.SetValue(this, value); } }
        public static readonly TypedProperty<object> ValueProperty = DependencyPropertyFactory<object>.RegisterFrameworkProperty<RuleBasedLabel>("Value", null, PropertyOptions.None);

        public string Text { get { return TextProperty.GetValue(this); } set { TextProperty.SetValue(this, value); } }
        public static readonly TypedProperty<string> TextProperty = DependencyPropertyFactory<string>.RegisterFrameworkProperty<RuleBasedLabel>("Text", null, PropertyOptions.None);

        public IRuleLookup Rules { get { return RulesProperty.GetValue(this); } set { RulesProperty.SetValue(this, value); } }
        public static readonly TypedProperty<IRuleLookup> RulesProperty = DependencyPropertyFactory<IRuleLookup>.RegisterFrameworkProperty<RuleBasedLabel>("Rules", null, PropertyOptions.None);

        public Thickness ImageMargin { get { return ImageMarginProperty.GetValue(this); } set { ImageMarginProperty.SetValue(this, value); } }
        public static readonly TypedProperty<Thickness> ImageMarginProperty = DependencyPropertyFactory<Thickness>.RegisterFrameworkProperty<RuleBasedLabel>("ImageMargin", new Thickness(0, 0, 5, 0), PropertyOptions.None);

        public double ImageSize { get { return ImageSizeProperty.GetValue(this); } set { ImageSizeProperty.SetValue(this, value); } }
        public static readonly TypedProperty<double> ImageSizeProperty = DependencyPropertyFactory<double>.RegisterFrameworkProperty<RuleBasedLabel>("ImageSize", 16.0, PropertyOptions.None);

        private PresentationRule _ActiveMapping;
        /// <summary>
        /// Stores the newly matched rule, possibly null, and rebuilds the shown text from it.
        /// </summary>
        private void img_ActiveMappingChanged(object sender, ActiveMappingChangedEventArgs e)
        {
            _ActiveMapping = e.Rule;
            UpdateText();
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            // The base handler runs before the text is refreshed.
            base.OnPropertyChanged(e);
            if (TextProperty.IsProperty(e.Property))
                UpdateText();
        }

        private void UpdateText()
        {
            // An empty but non-null Text still wins over the rule text, since only null falls
            // back; with no Text and no rule the label is blank.
            txt.Text = Text ?? _ActiveMapping?.Text;
        }
    }
}
