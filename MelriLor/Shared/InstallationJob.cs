using System.IO;
using System.Xml.Serialization;

namespace MelriLor.Shared
{
	/// <summary>
	/// The options an installer chose, stored as XML in the job definition file beside the version folders.
	/// </summary>
	public class InstallationJob
	{
		public bool CreateStartMenuShortcut;
		public bool CreateDesktopShortcut;
		public bool AssociateWithFileExtensions;
		public bool InstallForAllUsers;

		public static InstallationJob Load(string path)
		{
			using (var s = File.OpenRead(path))
				return (InstallationJob)new XmlSerializer(typeof(InstallationJob)).Deserialize(s);
		}
	}
}
