using System;

namespace MeldeTia.Settings
{
	/// <summary>
	/// Gives a settings chunk class the path in the settings tree that it is registered under
	/// when the store is given none.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
	public sealed class SerializableSettingsChunkAttribute : Attribute
	{
		public readonly string RegistryPath;

		public SerializableSettingsChunkAttribute(string registryPath)
		{
			RegistryPath = registryPath;
		}
	}
}
