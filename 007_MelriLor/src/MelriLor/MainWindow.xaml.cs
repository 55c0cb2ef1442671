using System;
using System.Windows;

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

			var splash = new SimpleSplashScreen();
			root.Children.Add(splash);
			splash.Launcher.PropertyChanged += (s, e) => root.Children.Remove(splash);

			var requests = new RemoteRequestHandler(App.BaseDirectory, () => Dispatcher.BeginInvoke(new Action(() => Application.Current.Shutdown())));
			remoteListener = PipeUtilities.StartListener(App.PipePrefix, requests.Serve);
			Closed += (s, e) => remoteListener?.Dispose();

			Loaded += (s, e) => splash.Launcher.Launch(this);
		}
	}
}
