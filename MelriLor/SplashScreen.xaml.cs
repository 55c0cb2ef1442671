using System;
using System.Windows;

namespace MelriLor
{
	public partial class SimpleSplashScreen
	{
		public SplashLauncher Launcher { get; } = new SplashLauncher(false);

		public SimpleSplashScreen()
		{
			InitializeComponent();
		}

		public string VersionText
		{
			get
			{
				var v = typeof(SimpleSplashScreen).Assembly.GetName().Version;
				return $"version {v.Major}.{v.Minor}";
			}
		}
	}
}
