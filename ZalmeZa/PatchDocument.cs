/*
 * Holds one matched patch over the inherited line map: its diff lines, the target's lines, and the
 * edit type and id; it is saved as XML after its folder is created.
 */
using System;
using System.IO;
using MeldeTia.Text;

public class PatchDocument : SourceLineMap
{
	public string[] OriginalLines;

	public string[] DiffLines;

	public string EditKind;

	public string EditId;

	public void SaveToFile(string fileName)
	{
		string dir = Path.GetDirectoryName(fileName);
		if(!string.IsNullOrEmpty(dir))
			Directory.CreateDirectory(dir);
		XmlSerializationHelper.SaveFile(this, fileName, new Type[0]);
	}

	public override string ToString()
	{
		return EditId + " @" + FilePath.FileName;
	}
}
