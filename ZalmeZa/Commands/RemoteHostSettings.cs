/*
 * Describes where a command runs, as a host name, a transport kind and a user, with user-facing
 * labels, equality and a round trip to target URLs. GetURLQualifier writes a prefixed URL for the
 * Linux subsystem, Vagrant, SSH and managed VM transports. TryParseURL reads the same forms back
 * and splits off any remote path. Static helpers treat a null settings object as the local
 * computer.
 */
using System;
using System.Linq;
using MeldeTia.Tools;
using System.Xml.Serialization;

namespace ZalmeZa.Commands
{
	public class RemoteHostSettings
	{
		public string HostName;
		public TransportType Transport;
		public string UserName;
		/// <summary>
		/// Appended only to the SSH label in ToString, and not serialized.
		/// </summary>
		[XmlIgnore]
		public string UserVisibleSuffix;

		/// <summary>
		/// For a BuiltinShortcut whose host name matches neither shortcut (the legacy spelling is
		/// accepted too), the switch breaks out and the result is (unspecified).
		/// </summary>
		public override string ToString()
		{
			switch (Transport)
			{
				case TransportType.SSH:
					return String.Format("{0}@{1} (SSH)", UserName, HostName) + UserVisibleSuffix;
				case TransportType.Alias:
					return HostName + " (alias)";
				case TransportType.Vagrant:
					return HostName + " (vagrant)";
				case TransportType.BuiltinShortcut:
					if (HostName == "BuildMachine")
						return "build machine";
					else if (HostName == "DeploymentMachine" || HostName == "DeploymnentMachine")
						return "deployment machine";
					break;
				case TransportType.None:
					return "local machine";
				case TransportType.LinuxSubsystem:
					return "(Windows 10 Linux subsystem)";
				case TransportType.CustomTarget:
					return UserName + " (custom target)";
				case TransportType.ManagedVM:
					return HostName + " (" + UserName + " VM)";
			}
			return "(unspecified)";
		}

		public static string GetUserFriendlyComputerName(RemoteHostSettings settings)
		{
			if (settings == null || string.IsNullOrEmpty(settings.HostName))
				return "local computer";
			return settings.HostName;
		}

		/// <summary>
		/// Takes the part of HostName before the first ':' through BeforeFirst, passing HostName
		/// itself as the remaining argument.
		/// </summary>
		public string HostNameWithoutPort => StringHelpers.BeforeFirst(HostName, ':', HostName);

		/// <summary>
		/// Compares the host name, transport and user name. UserVisibleSuffix is ignored, so two
		/// settings that differ only in their suffix are equal.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (!(obj is RemoteHostSettings))
				return false;
			RemoteHostSettings other = obj as RemoteHostSettings;
			if (HostName != other.HostName)
				return false;
			if (Transport != other.Transport)
				return false;
			if (UserName != other.UserName)
				return false;
			return true;
		}

		/// <summary>
		/// Hashes only HostName, which Equals also requires to match, so equal objects hash alike.
		/// A null name hashes like the empty string.
		/// </summary>
		public override int GetHashCode()
		{
			if (HostName == null)
				return "".GetHashCode();
			return HostName.GetHashCode();
		}

		/// <summary>
		/// Copies field by field, including the suffix that is not serialized.
		/// </summary>
		public RemoteHostSettings Clone()
		{
			var rhs = new RemoteHostSettings();
			rhs.HostName = HostName;
			rhs.Transport = Transport;
			rhs.UserName = UserName;
			rhs.UserVisibleSuffix = UserVisibleSuffix;
			return rhs;
		}

		public string ShortName => string.IsNullOrEmpty(UserName) ? HostName : UserName + "@" + HostName;

		public bool Valid => !string.IsNullOrEmpty(HostName) && Transport != TransportType.None;

		/// <summary>
		/// For a null settings object or an empty name, returns false with a null out value.
		/// Otherwise returns HostName as it is.
		/// </summary>
		public static bool ExtractHostName(RemoteHostSettings settings, out string hostName)
		{
			if (settings == null || string.IsNullOrEmpty(settings.HostName))
			{
				hostName = null;
				return false;
			}
			hostName = settings.HostName;
			return true;
		}

		/// <summary>
		/// Gives labels for the Linux subsystem, Vagrant and the two shortcut names. Every other
		/// case, including an unknown shortcut name, falls back to HostName.
		/// </summary>
		public string UserFriendlyHostName
		{
			get
			{
				if (Transport == TransportType.LinuxSubsystem)
					return "Linux Subsystem";
				if (Transport == TransportType.BuiltinShortcut)
				{
					if (HostName == "BuildMachine")
						return "build machine";
					else if (HostName == "DeploymentMachine" || HostName == "DeploymnentMachine")
						return "deployment machine";
				}
				else if (Transport == TransportType.Vagrant)
					return "Vagrant box";

				return HostName;
			}
		}

		public string GetURLQualifier(string linuxPrefix)
		{
			if (Transport == TransportType.LinuxSubsystem)
				return linuxPrefix + "-lxss://" + HostName;
			else if (Transport == TransportType.Vagrant)
				return linuxPrefix + "-vagrant://" + UserName + "@" + HostName;
			else if (Transport == TransportType.SSH)
				return linuxPrefix + "-ssh://" + UserName + "@" + HostName;
			else if (Transport == TransportType.ManagedVM)
				return linuxPrefix + "-vm-" + UserName + "://" + HostName;
			else
				throw new Exception($"Cannot derive a URL qualifier for remote host settings: {this}");
		}

		/// <summary>
		/// Each access builds a new instance, so a caller changing the result affects no other
		/// caller.
		/// </summary>
		public static RemoteHostSettings BuildMachineShortcut => new RemoteHostSettings() { Transport = TransportType.BuiltinShortcut, HostName = HostShortcutNames.BuildMachineName };
		public static RemoteHostSettings DeploymentMachineShortcut => new RemoteHostSettings() { Transport = TransportType.BuiltinShortcut, HostName = HostShortcutNames.DeploymentMachineName };

		/// <summary>
		/// True when UserName or HostName contains a '$'. A null name counts as false.
		/// </summary>
		public bool UsesVariables => (UserName?.Contains("$") ?? false) || (HostName?.Contains("$") ?? false);

		public string AsTargetID => Transport == TransportType.SSH ? "ssh://" + UserName + "@" + HostName : null;

		public static bool IsValid(RemoteHostSettings settings) => settings != null && settings.Valid;
		/// <summary>
		/// A null on either side is replaced by a default-constructed instance. Two nulls are
		/// therefore equal, and null equals any settings whose fields all hold their defaults.
		/// </summary>
		public static bool AreEqual(RemoteHostSettings settings1, RemoteHostSettings settings2)
		{
			if (settings1 == null)
				settings1 = new RemoteHostSettings();
			if (settings2 == null)
				settings2 = new RemoteHostSettings();
			return settings1.Equals(settings2);
		}

		public static RemoteHostSettings TryParseURL(string linuxPrefix, string targetID, out string remotePath)
		{
			remotePath = null;

			int pos = targetID.IndexOf("://");
			if (pos < 0)
				return null;

			string id = targetID.Substring(0, pos);
			if (!id.StartsWith(linuxPrefix + "-"))
				return null;

			// Strips the prefix and its dash, so "p-vm" yields "vm". The "-vm-user" form written
			// by GetURLQualifier yields "vm-user" and is handled separately below.
			id = id.Substring(linuxPrefix.Length + 1);
			var loginAndHost = targetID.Substring(pos + 3);

			pos = loginAndHost.IndexOf('/');
			if (pos < 0)
				pos = loginAndHost.Length;

			// This form carries no login, so the whole part before the path is the host name.
			if(id == "lxss")
			{
				remotePath = loginAndHost.Substring(pos);
				return new RemoteHostSettings
				{
					Transport = TransportType.LinuxSubsystem,
					HostName = loginAndHost.Substring(0, pos),
				};
			}

			else
			{
				// The part before the path goes to SplitKeyValue with '@'. For the ssh, vm and
				// vagrant forms, its Key becomes the user and its Value the host.
				var parsedLogin = StringHelpers.SplitKeyValue(loginAndHost.Substring(0, pos), '@');

				remotePath = loginAndHost.Substring(pos);

				if (id == "ssh")
				{
					return new RemoteHostSettings
					{
						Transport = TransportType.SSH,
						UserName = parsedLogin.Key,
						HostName = parsedLogin.Value
					};
				}
				else if (id == "vm")
				{
					return new RemoteHostSettings
					{
						Transport = TransportType.ManagedVM,
						UserName = parsedLogin.Key,
						HostName = parsedLogin.Value
					};
				}
				else if (id.StartsWith("vm-"))
				{
					return new RemoteHostSettings
					{
						Transport = TransportType.ManagedVM,
						UserName = id.Substring(3),
						HostName = loginAndHost.Substring(0, pos)
					};
				}
				else if (id == "vagrant")
				{
					return new RemoteHostSettings
					{
						Transport = TransportType.Vagrant,
						UserName = parsedLogin.Key,
						HostName = parsedLogin.Value
					};
				}
			}
			// Reached only for an unrecognized transport name after the prefix.
			return null;
		}
	}
}
