using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;

namespace MelriLor
{
	public class App : Application
	{
		public const string PipePrefix = "MelriLorRemote";
		const string SameExe = "="; // special tag for matching remote processes with the same exe file

		public static string BaseDirectory => AppDomain.CurrentDomain.BaseDirectory;

		static string TranslateSwitch(string a)
		{
			if (a.StartsWith("/"))
				a = "--" + a.Substring(1);
			return a;
		}

		public static bool TryHandleDirectCommands()
		{
			var args = Environment.GetCommandLineArgs();
			var commandLineSpecifiedRequest = false;

			for (var i = 0; i < args.Length; i++)
			{
				var a = TranslateSwitch(args[i]);

				if (StringComparer.InvariantCultureIgnoreCase.Compare(a, "--rpc") == 0)
				{
					if (i + 2 < args.Length)
					{
						RunRPCCommand(args[i + 1], args.Skip(i + 2).ToArray());
						i += 2;
						return true;
					}
					throw new ArgumentException("--rpc requires <Workspace name> <command>");
				}

				if (StringComparer.InvariantCultureIgnoreCase.Compare(a, "--closeall") == 0)
				{
					if (!ShutdownAllMatchingInstances())
						Environment.ExitCode = 1;
					commandLineSpecifiedRequest = true;
					continue;
				}

				if (StringComparer.InvariantCultureIgnoreCase.Compare(a, "--unregister:current") == 0)
				{
					ProductInstaller.UnregisterInstallation(Settings.DefaultInstance, false);
					commandLineSpecifiedRequest = true;
					continue;
				}
				if (StringComparer.InvariantCultureIgnoreCase.Compare(a, "--unregister:all") == 0)
				{
					ProductInstaller.UnregisterInstallation(Settings.DefaultInstance, true);
					commandLineSpecifiedRequest = true;
					continue;
				}

				if (StringComparer.InvariantCultureIgnoreCase.Compare(a, PipeArguments.RegisterOption) == 0)
				{
					if (i + 2 < args.Length)
					{
						var jobDefinitionPath = args[i + 1];
						var installationPath = args[i + 2];

						var job = Shared.InstallationJob.Load(jobDefinitionPath);
						if (Elevation.IsRequired(job) && !args.Contains("--elevated"))
						{
							var p = new System.Diagnostics.Process(); // we cannot register if we don't have a rights for that
							Elevation.PrepareElevatedStart(p.StartInfo, PipeArguments.RegisterArguments(jobDefinitionPath, installationPath) + " --elevated");
							p.Start();
							p.WaitForExit();
							Environment.ExitCode = p.ExitCode;
						}
						else
						{
							// first, set this version as current:
							ProductInstaller.RegisterInstallation(Settings.DefaultInstance, job, installationPath);

							// safety checks before we overwrite default version...
							var tr = new InstallFolder(Path.GetDirectoryName(jobDefinitionPath));

							Version prevDefault, currentAttempt;
							if (!Version.TryParse(tr.MainVersion, out prevDefault) || !Version.TryParse(Path.GetFileName(installationPath), out currentAttempt) || currentAttempt >= prevDefault)
								ProductInstaller.ApplyInstallOptions(Settings.DefaultInstance, Path.GetDirectoryName(jobDefinitionPath), job.InstallForAllUsers);

							tr.MainVersion = Path.GetFileName(installationPath);
						}
					}
					i += 2;
					commandLineSpecifiedRequest = true;
					continue;
				}
			}

			return commandLineSpecifiedRequest;
		}

		static bool ShutdownAllMatchingInstances()
		{
			var remotingPipes = PipeEnumerator.FindInstances(PipePrefix);
			var problemCount = 0;
			foreach (var r in remotingPipes)
				try
				{
					using (var s = r.Connect())
					{
						var baseDir = s.Request("getbasedir");
						if (baseDir != ("+" + BaseDirectory)) // pay attention not to close everyone...
							continue;

						var shutdownResult = s.Request("shutdown");
						if (shutdownResult != "+OK")
							throw new Exception($"Failed to shutdown {r}: {shutdownResult.Substring(1)}");
						Console.WriteLine($"Closed {r}");
					}
				}
				catch (Exception e)
				{
					Console.WriteLine(e.Message);
					problemCount++;
				}
			return problemCount == 0;
		}

		static string QuoteIfNeeded(string a)
		{
			if (a == null) return a;
			if (a.IndexOf(' ') != -1 && !a.StartsWith("\""))
				return "\"" + a + "\"";
			return a;
		}

		static void RunRPCCommand(string remoteID, string[] args)
		{
			var remotingPipes = PipeEnumerator.FindInstances(PipePrefix);
			foreach (var r in remotingPipes)
				try
				{
					using (var s = r.Connect())
					{
						if (remoteID == SameExe)
						{
							var baseDir = s.Request("getbasedir");
							if (baseDir != ("+" + BaseDirectory)) // pay attention not to close everyone...
								continue;
						}
						else if (!StringComparer.OrdinalIgnoreCase.Equals(r.ToString(), remoteID)) // any other id names one instance by its pipe
							continue;

						var result = s.Request(string.Join(" ", args.Select(QuoteIfNeeded)));
						Console.WriteLine($"{r}: {result}");
					}
				}
				catch (Exception e)
				{
					Console.WriteLine(e.Message);
				}
		}

		public void RunDirectly(Action<object> shellCallback)
		{
			if (TryHandleDirectCommands())
				return;

			SplashLauncher.InitializationHook = shellCallback;

			Run(new MainWindow());
		}

		protected override void OnStartup(StartupEventArgs e)
		{
			base.OnStartup(e);
			if (TryHandleDirectCommands())
				Shutdown();
		}

		[DebuggerNonUserCode]
		[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
		public void InitializeComponent()
		{
			this.StartupUri = new System.Uri("MainWindow.xaml", System.UriKind.Relative);
		}

		/// <summary>
		///     Application Entry Point.
		/// </summary>
		[System.STAThreadAttribute()]
		[DebuggerNonUserCode]
		[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
		public static void Main()
		{
			var app = new MelriLor.App();

			app.InitializeComponent();
			app.Run();
		}
	}
}
