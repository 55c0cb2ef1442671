using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Dravidor.GUI.Portable.AdvancedEditor;

namespace MelriLor
{
	public partial class MainWindow : Window
	{
		IDisposable remoteListener;

		public MainWindow()
		{
			InitializeComponent();

			var host = new StickyWindowHelper(null, typeof(App).Assembly, null);
			StickyWindowHelper.LoadStickyStyles(host);
			host.SetMainWindow(this);
			ThemeResourceContainer.Instance.ApplyThemeToApplication(Application.Current);

			var splash = new SimpleSplashScreen();
			root.Children.Add(splash);
			splash.Launcher.PropertyChanged += (s, e) => root.Children.Remove(splash);

			var requests = new RemoteRequestHandler(App.BaseDirectory, () => Dispatcher.BeginInvoke(new Action(() => Application.Current.Shutdown())));
			remoteListener = PipeUtilities.StartListener(App.PipePrefix, requests.Serve);
			Closed += (s, e) => remoteListener?.Dispose();

			Loaded += (s, e) =>
			{
				splash.Launcher.Launch(this);
				OpenFiles(Environment.GetCommandLineArgs().Skip(1).Where(File.Exists).ToArray());
			};
		}

		/// <summary>
		/// Each file in a tab of its own, in the code editor.
		/// </summary>
		void OpenFiles(string[] files)
		{
			if (files.Length == 0)
				return;
			var registry = SourceFiles.LoadRegistry(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelriLor"));
			var tabs = new TabControl();
			foreach (var file in files)
				tabs.Items.Add(new TabItem { Header = Path.GetFileName(file), Content = new AdvancedEditorPresenter(SourceFiles.Open(registry, file)) });
			root.Children.Add(tabs);
		}
	}
}
