/*
 * Stores numbered files named after a base path, such as base.007 for index 7. Writes go to a
 * temporary file with a trailing t, and Close replaces the numbered file with it, so OpenStream in
 * Spin mode must run before Close.
 */
using System;
using System.IO;

public class VersionedFileStore : IStreamProvider
{
    public readonly string BasePath;
    string MakeName(int fileIndex) => string.Format("{0}.{1:d3}", BasePath, fileIndex);
    public VersionedFileStore(string rootDir)
    {
        BasePath = rootDir;
    }

    public void Open(int fileIndex)
    {
        // Deletes any existing numbered file, passing 3000 to the retry helper.
        string name = MakeName(fileIndex);
        if(File.Exists(name))
            FileSystemHelper.DeleteFileWithRetry(name, 3000);
    }

    public Stream OpenStream(int fileIndex, SpinMode mode)
    {
        var name = MakeName(fileIndex);
        switch(mode)
        {
            case SpinMode.None:
                if(!File.Exists(name))
                    return null;
                return File.OpenRead(name);
            case SpinMode.Spin:
                Directory.CreateDirectory(Path.GetDirectoryName(name));
                // Writes to the temporary file; Close then moves it into place. Create truncates,
                // so no bytes from an older temporary file remain.
                return File.Create(name + "t");
            default:
                throw new ArgumentException("Invalid mode" + mode.ToString());
        }
    }

    public void Close(int fileIndex)
    {
        var name = MakeName(fileIndex);
        // The old file is deleted first because File.Move will not overwrite an existing
        // destination.
        if (File.Exists(name))
            File.Delete(name);
        File.Move(MakeName(fileIndex) + "t", name);
    }
}
