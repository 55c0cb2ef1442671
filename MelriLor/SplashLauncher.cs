using System;
using System.ComponentModel;
using MelriLor.Shared;

namespace MelriLor
{
	/// <summary>
	/// The loading stage behind the splash screen: Launch hands the shell to InitializationHook, then reports IsLoaded.
	/// </summary>
	public class SplashLauncher : ILoadingStage
	{
		public static Action<object> InitializationHook;

		bool isLoaded;

		public SplashLauncher(bool isLoaded)
		{
			this.isLoaded = isLoaded;
		}

		public bool IsLoaded
		{
			get => isLoaded;
			private set
			{
				isLoaded = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsLoaded)));
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public void Launch(object shell)
		{
			InitializationHook?.Invoke(shell);
			IsLoaded = true;
		}
	}
}
