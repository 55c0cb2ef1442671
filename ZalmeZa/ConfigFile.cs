using System;
using System.IO;
using System.Xml.Serialization;
using MeldeTia.Tools;

/// <summary>
/// Represents an XML file which is serialized/deserialized together with its type.
/// The file can both exist or not.
/// </summary>
public class ConfigFile<T1> where T1 : class, new()
{
	/// <summary>
	/// The value is read once at construction; Save writes this same object back.
	/// </summary>
	public readonly string FilePath;
	readonly T1 storedValue;
	public string Directory => Path.GetDirectoryName(FilePath);
	public T1 Value => storedValue;

	/// <summary>
	/// Reads or creates an empty new object from the given file.
	/// </summary>
	public ConfigFile(string filePath)
	{
		FilePath = filePath;
		try
		{
			// A missing or unreadable file yields a new T1, so a later Save overwrites the
			// unreadable file.
			if (File.Exists(filePath))
				storedValue = XmlSerializationHelper.LoadFile<T1>(filePath);
		}
		catch
		{
		}
		if (Value == null)
			storedValue = Activator.CreateInstance<T1>();
	}

	public void Save()
	{
		System.IO.Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
		XmlSerializationHelper.SaveFile((object)Value, FilePath);
	}
}
