/*
 * A content container with an image, a text and a header background, whose look comes from a
 * resource dictionary that each instance merges into its own Resources when it is built. The Text
 * default is an empty string and the header background default is the system control brush.
 */
using MeldeTia.Tools;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Reflection;
using System.Windows.Media;

namespace Dravidor.GUI.Portable.Controls
{
    public class SettingsGroupBox : ContentControl
    {
		/// <summary>
		/// The path of the style dictionary within this assembly, joined into the component URI
		/// built in the constructor.
		/// </summary>
		private const string StyleURL = "Controls/Specialized/SettingsGroupBox.xaml";


		public ImageSource ImageSource
        {
            get { return ImageSourceProperty.GetValue(this); }
            set { ImageSourceProperty.SetValue(this, value); }
        }
        public static readonly TypedProperty<ImageSource> ImageSourceProperty = DependencyPropertyFactory<ImageSource>.RegisterFrameworkProperty<SettingsGroupBox>("ImageSource", null, PropertyOptions.None);

        public string Text
        {
            get { return TextProperty.GetValue(this); }
            set { TextProperty.SetValue(this, value); }
        }
        public static readonly TypedProperty<string> TextProperty = DependencyPropertyFactory<string>.RegisterFrameworkProperty<SettingsGroupBox>("Text", "", PropertyOptions.None);

        public Brush HeaderBackground
        {
            get { return HeaderBackgroundProperty.GetValue(this); }
            set { HeaderBackgroundProperty.SetValue(this, value); }
        }
        public static readonly TypedProperty<Brush> HeaderBackgroundProperty = DependencyPropertyFactory<Brush>.RegisterFrameworkProperty<SettingsGroupBox>("HeaderBackground",
            SystemColors.ControlBrush, PropertyOptions.None);

        public SettingsGroupBox()
        {
			// The name of the assembly that holds this class, so the URI resolves inside that
			// assembly whichever assembly creates the control.
			string name = Assembly.GetExecutingAssembly().GetName().Name;
			// This builds "/<assembly>;component/<path>", the WPF form for a resource compiled
			// into a named assembly, and adds it for every instance.
			Resources.MergedDictionaries.Add(new ResourceDictionary() { Source = new Uri("/" + name + ";component/" + StyleURL, UriKind.RelativeOrAbsolute) });

		}

    }
}
