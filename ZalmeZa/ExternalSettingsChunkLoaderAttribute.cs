using System;

/// <summary>
/// Names the loader (an IReflectableFactory of the class) that reads a settings chunk of this
/// class from a file of its own instead of the main settings file.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class ExternalSettingsChunkLoaderAttribute : Attribute
{
	public readonly Type LoaderType;

	public ExternalSettingsChunkLoaderAttribute(Type loaderType)
	{
		LoaderType = loaderType;
	}
}
