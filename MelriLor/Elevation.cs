using System.Diagnostics;
using System.Security.Principal;
using MelriLor.Shared;

namespace MelriLor
{
	/// <summary>
	/// Registering for all users writes to HKLM and the common Start menu, which needs administrator rights:
	/// the program then starts itself again through the "runas" verb.
	/// </summary>
	public static class Elevation
	{
		public static bool IsRequired(InstallationJob job)
		{
			if (!job.InstallForAllUsers)
				return false;
			using (var identity = WindowsIdentity.GetCurrent())
				return !new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
		}

		public static void PrepareElevatedStart(ProcessStartInfo startInfo, string arguments)
		{
			startInfo.FileName = Process.GetCurrentProcess().MainModule.FileName;
			startInfo.Arguments = arguments;
			startInfo.UseShellExecute = true;
			startInfo.Verb = "runas";
		}
	}
}
