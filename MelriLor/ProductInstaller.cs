/*
 * Registers and unregisters an installed product with the Windows shell. It creates Start menu and
 * desktop shortcuts through the WSH shell COM object, file-extension associations under
 * Software\Classes, an App Paths entry and an Uninstall entry, each under HKLM or HKCU depending
 * on the all-users choice. RegisterInstallation checks that the final directory is rooted and
 * holds the main executable before it writes anything. UnregisterInstallation removes the same
 * items by the same names, each in its own try block so one failure does not stop the rest.
 * CreateDesktopEntry writes a freedesktop .desktop file instead, and the COM interface
 * declarations at the end let shortcuts be made through typed dispatch calls.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

static partial class ProductInstaller
{
    const string UsrBinDirectory = "/usr/bin";

    /// <summary>
    /// Builds the desktop entry text in memory, then writes it as &lt;ProductName&gt;.desktop into
    /// folderName only if that folder already exists; otherwise it just reports this on the console
    /// and writes nothing. Exe is used verbatim for Exec, and the icon is expected beside it as Exe
    /// plus ".png". For Exe "/opt/app/foo", the icon is "/opt/app/foo.png" and StartupWMClass is
    /// "foo".
    /// </summary>
    static void CreateDesktopEntry(MelriLor.Shared.InstallableProductSummary PS, string Exe, string folderName)
    {
        // File name with no directory or extension, used as the window class that the desktop
        // matches against running windows.
        string MainBinaryIconName = Path.GetFileNameWithoutExtension(Exe);
        StringBuilder sb = new StringBuilder();
        sb.AppendLine("[Desktop Entry]");
        sb.AppendLine("Name=" + PS.ProductName);
        sb.AppendLine("Exec=" + Exe);
        sb.AppendLine("Icon=" + Exe + ".png");
        sb.AppendLine("Terminal=false");
        sb.AppendLine("Type=Application");
        sb.AppendLine("StartupWMClass=" + MainBinaryIconName);
        if (Directory.Exists(folderName))
        {
            // The path is joined with a literal slash, and WriteAllText overwrites any existing
            // entry with the same name.
            string fn = folderName + "/" + PS.ProductName + ".desktop";
            Console.WriteLine("Creating " + fn + "...");
            File.WriteAllText(fn, sb.ToString());
        }
        else
            Console.WriteLine(folderName + " does not exist");
    }
    /// <summary>
    /// Validates its inputs, then applies each option selected in Options. Exceptions from the
    /// shortcut and association steps propagate to the caller, while any failure in the App Paths
    /// and Uninstall steps is swallowed. InstallForAllUsers selects the common folders and HKLM;
    /// otherwise the per-user folders and HKCU are used.
    /// </summary>
    public static void RegisterInstallation(MelriLor.Shared.InstallableProductSummary PS, MelriLor.Shared.InstallationJob Options, string finalInstallDir)
    {
        // A relative directory would make every registered path depend on the current directory,
        // so it is rejected before anything is written.
        if (!Path.IsPathRooted(finalInstallDir))
            throw new Exception("Final directory (" + finalInstallDir + ") is not rooted");
        string finalExePath = Path.Combine(finalInstallDir, PS.MainExeName);
        // Nothing is registered unless the main executable is already in place, since every
        // shortcut and registry value points at it.
        if (!File.Exists(finalExePath))
            throw new FileNotFoundException("Missing " + finalExePath);
        if(Options.CreateStartMenuShortcut)
        {
            // Shortcuts go into a per-product subfolder of Programs. UnregisterInstallation
            // deletes this same folder recursively, so both paths must be built the same way.
            string shortcutFolder = Path.Combine(Environment.GetFolderPath(Options.InstallForAllUsers ? Environment.SpecialFolder.CommonStartMenu : Environment.SpecialFolder.StartMenu), "Programs", PS.ProductName);
            Directory.CreateDirectory(shortcutFolder);

            string shortcutPath = Path.Combine(shortcutFolder, PS.ProductName + ".lnk");
            // Constructing the coclass starts the shell object. CreateShortcut returns a link
            // object that is written to disk only when Save is called.
            IScriptShellInstance shell = (IScriptShellInstance)new ScriptShellClass();
            IShortcutLink shortcut = (IShortcutLink)shell.CreateShortcut(shortcutPath);
            shortcut.TargetPath = finalExePath;
            shortcut.Save();
        }
        if(Options.CreateDesktopShortcut)
        {
            // The desktop link is named <ProductName>.lnk, the same name that
            // UnregisterInstallation looks for and deletes.
            string shortcutPath = Path.Combine(Environment.GetFolderPath(Options.InstallForAllUsers ? Environment.SpecialFolder.CommonDesktopDirectory : Environment.SpecialFolder.DesktopDirectory), PS.ProductName + ".lnk");
            IScriptShellInstance shell = (IScriptShellInstance)new ScriptShellClass();
            IShortcutLink shortcut = (IShortcutLink)shell.CreateShortcut(shortcutPath);
            shortcut.TargetPath = finalExePath;
            shortcut.Save();
        }
        if(Options.AssociateWithFileExtensions)
        {
            // Associations are written under Software\Classes of the chosen hive, which Windows
            // merges into HKEY_CLASSES_ROOT.
            RegistryKey rk = (Options.InstallForAllUsers ? Registry.LocalMachine : Registry.CurrentUser).OpenSubKey(@"Software\Classes", true);
            // Without a ProgID, no association is written, even if FileExtensions has entries.
            if(PS.ShellProgID != null)
            {
                using (var shellProgID = rk.CreateSubKey(PS.ShellProgID))
                {
                    // The open command quotes the executable and passes the opened file as "%1".
                    // For C:\App\a.exe, the value becomes "C:\App\a.exe" "%1".
                    using (var k = shellProgID.CreateSubKey(@"shell\open\command"))
                        k.SetValue(null, "\"" + finalExePath + "\" \"%1\"");
                    // The negative number in ",-1000" selects the icon resource with ID 1000 in
                    // the executable, rather than the icon at an index.
                    using (var k = shellProgID.CreateSubKey("DefaultIcon"))
                        k.SetValue(null, "\"" + finalExePath + "\",-1000");
                }

                // Each extension key gets the ProgID as its default handler and also lists it
                // under OpenWithProgIds with an empty value. UnregisterInstallation checks both of
                // these values before it removes an extension key.
                foreach (var ext in PS.FileExtensions)
                    using (var r = rk.CreateSubKey(ext.Extension))
                    {
                        r.SetValue(null, PS.ShellProgID);
                        using (var o = r.CreateSubKey("OpenWithProgIds"))
                            o.SetValue(PS.ShellProgID, "");
                    }
            }
        }
        // If App Paths cannot be opened, k is null and so is ke, so SetValue throws; the empty
        // catch absorbs that exception along with any other failure.
        try
        {
            using (var k = (Options.InstallForAllUsers ? Registry.LocalMachine : Registry.CurrentUser).OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths", true))
                using (var ke = k?.CreateSubKey(PS.MainExeName))
                {
                    // Both the default value and Path are set to finalExePath, keyed by the
                    // executable's file name.
                    ke.SetValue(null, finalExePath);
                    ke.SetValue("Path", finalExePath);
                }
        }
        catch
        {
        }
        // The Uninstall entry is keyed by ProductName, the same key that UnregisterInstallation
        // deletes; failures here are swallowed just as in the App Paths step.
        try
        {
            //https://stackoverflow.com/questions/4967713/how-to-identify-a-program-installed-on-windows
            using (var k = (Options.InstallForAllUsers ? Registry.LocalMachine : Registry.CurrentUser).OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall", true))
                using(var ke = k?.CreateSubKey(PS.ProductName))
            {
                ke.SetValue("DisplayName", PS.ProductName);
                ke.SetValue("DisplayIcon", finalExePath);
                ke.SetValue("DisplayVersion", PS.ProductVersion);
                ke.SetValue("URLInfoAbout", PS.ProductURL);
                ke.SetValue("Publisher", "Dravidor");
                ke.SetValue("UninstallString", "\"" + Path.GetDirectoryName(finalInstallDir) + "\\uninstall.exe\"");
                // NoRepair and NoModify are stored as DWORD 1, which leaves only the remove action
                // for this entry.
                ke.SetValue("NoRepair", 1);
                ke.SetValue("NoModify", 1);
            }
        }
        catch
        {
        }
    }
    /// <summary>
    /// Undoes RegisterInstallation for the given scope. Each of its five steps runs in its own try
    /// block and ignores errors, so a missing or locked item does not stop the remaining cleanup.
    /// No install directory is needed, because every location is derived from PS and forAllUsers.
    /// </summary>
    public static void UnregisterInstallation(MelriLor.Shared.InstallableProductSummary PS, bool forAllUsers)
    {
        try
        {
            // The recursive delete removes the whole per-product Programs folder, including
            // anything else placed in it.
            string shortcutFolder = Path.Combine(Environment.GetFolderPath(forAllUsers ? Environment.SpecialFolder.CommonStartMenu : Environment.SpecialFolder.StartMenu), "Programs", PS.ProductName);
            if (Directory.Exists(shortcutFolder))
                Directory.Delete(shortcutFolder, true);
        }
        catch
        { }
        try
        {
            string shortcutPath = Path.Combine(Environment.GetFolderPath(forAllUsers ? Environment.SpecialFolder.CommonDesktopDirectory : Environment.SpecialFolder.DesktopDirectory), PS.ProductName + ".lnk");
            if (File.Exists(shortcutPath))
                File.Delete(shortcutPath);
        }
        catch
        { }
        try
        {
            using (RegistryKey rk = (forAllUsers ? Registry.LocalMachine : Registry.CurrentUser).OpenSubKey(@"Software\Classes", true))
            {
                if (PS.ShellProgID != null)
                {
                    // With false as the second argument, DeleteSubKeyTree does not throw when the
                    // ProgID key is already gone.
                    rk?.DeleteSubKeyTree(PS.ShellProgID, false);

                    foreach (var ext in PS.FileExtensions)
                    {
                        bool canDelete = false;
                        // Extensions with no key are skipped; using the continue inside the using
                        // block still disposes r.
                        using (var r = rk.OpenSubKey(ext.Extension, true))
                        {
                            if (r == null)
                                continue;
                            // The default handler is cleared only when it still names this ProgID,
                            // so an extension claimed by another program keeps its handler.
                            if (r.GetValue(null) as string == PS.ShellProgID)
                                r.DeleteValue(null, false);
                            using (var o = r.OpenSubKey("OpenWithProgIds", true))
                            {
                                if (o != null)
                                {
                                    o.DeleteValue(PS.ShellProgID, false);
                                    // The extension key is removed only when no default handler
                                    // remains and OpenWithProgIds is left empty or is missing.
                                    canDelete = r.GetValue(null) == null && o.GetValueNames().Length == 0 && o.GetSubKeyNames().Length == 0;
                                }
                                else
                                    canDelete = r.GetValue(null) == null;
                            }
                        }
                        // The extension key is deleted after r and o are closed, based on the
                        // decision made while they were open.
                        if (canDelete)
                            rk.DeleteSubKeyTree(ext.Extension, false);
                    }
                }
            }
        }
        catch
        {
        }
        try
        {
            // Removes the App Paths entry keyed by MainExeName; a missing entry or missing parent
            // key is ignored.
            using (var k = (forAllUsers ? Registry.LocalMachine : Registry.CurrentUser).OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths", true))
                k?.DeleteSubKeyTree(PS.MainExeName, false);
        }
        catch
        {
        }
        try
        {
            // Removes the Uninstall entry keyed by ProductName; a missing entry or missing parent
            // key is ignored.
            using (var k = (forAllUsers ? Registry.LocalMachine : Registry.CurrentUser).OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall", true))
                k?.DeleteSubKeyTree(PS.ProductName, false);
        }
        catch
        {
        }
    }
    public static void ApplyInstallOptions(MelriLor.Shared.InstallableProductSummary PS, string finalInstallDir, bool writeToAllUsersArea)
    {
    }

    /// <summary>
    /// Dual dispatch interface of the shell shortcut object. Calls are routed by each member's
    /// DispId, so the IDs must match the object's dispatch table. Of these members, this class uses
    /// TargetPath and Save.
    /// </summary>
    [ComImport, DefaultMember("FullName"), Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B"), TypeLibType(TypeLibTypeFlags.FDispatchable | TypeLibTypeFlags.FDual)]
    public interface IShortcutLink
    {
        [DispId(0)]
        string FullName { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0)] [return: MarshalAs(UnmanagedType.BStr)] get; }
        [DispId(0x3e8)]
        string Description { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0x3e8)] [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0x3e8)] set; }
        [DispId(0x3e9)]
        string Hotkey { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0x3e9)] [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0x3e9)] set; }
        [DispId(0x3ea)]
        string IconLocation { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0x3ea)] [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0x3ea)] set; }
        [DispId(0x3eb)]
        string Arguments { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0x3eb)] [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0x3eb)] set; }
        [DispId(0x3ec)]
        string RelativePath { [param: In, MarshalAs(UnmanagedType.BStr)] [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0x3ec)] set; }
        [DispId(0x3ed)]
        string TargetPath { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0x3ed)] [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0x3ed)] set; }
        [DispId(0x3ee)]
        int WindowStyle { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0x3ee)] get; [param: In] [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0x3ee)] set; }
        [DispId(0x3ef)]
        string WorkingDirectory { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0x3ef)] [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0x3ef)] set; }

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0x7d0), TypeLibFunc(TypeLibFuncFlags.FHidden)]
        void Load([In, MarshalAs(UnmanagedType.BStr)] string rhs);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0x7d1)]
        void Save();
    }

    /// <summary>
    /// Dual dispatch interface of the shell object. CreateShortcut returns an IDispatch that
    /// RegisterInstallation casts to IShortcutLink before setting the target and saving.
    /// </summary>
    [ComImport, TypeLibType(TypeLibTypeFlags.FDispatchable | TypeLibTypeFlags.FDual | TypeLibTypeFlags.FHidden), Guid("F935DC21-1CF0-11D0-ADB9-00C04FD58A0B")]
    public interface IScriptShell
    {
        [DispId(100)]
        object Environment { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(100)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        [DispId(200)]
        object SpecialFolders { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(200)] [return: MarshalAs(UnmanagedType.Interface)] get; }

        [DispId(1000), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        int Run([In, MarshalAs(UnmanagedType.BStr)] string Path, [In, MarshalAs(UnmanagedType.Struct), Optional] ref object WindowStyle, [In, MarshalAs(UnmanagedType.Struct), Optional] ref object WaitOnReturn);
        [DispId(0x3e9), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        int Popup([In, MarshalAs(UnmanagedType.BStr)] string Text, [In, MarshalAs(UnmanagedType.Struct), Optional] ref object SecondsToWait, [In, MarshalAs(UnmanagedType.Struct), Optional] ref object Title, [In, MarshalAs(UnmanagedType.Struct), Optional] ref object Type);
        [DispId(0x3ea), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object CreateShortcut([In, MarshalAs(UnmanagedType.BStr)] string PathLink);
        [DispId(0x3ee), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string ExpandEnvironmentStrings([In, MarshalAs(UnmanagedType.BStr)] string Src);
        [DispId(0x7d0), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object RegRead([In, MarshalAs(UnmanagedType.BStr)] string Key);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0x7d1)]
        void RegWrite([In, MarshalAs(UnmanagedType.BStr)] string Key, [In, MarshalAs(UnmanagedType.Struct)] ref object Value, [In, MarshalAs(UnmanagedType.Struct), Optional] ref object ValueType);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0x7d2)]
        void RegDelete([In, MarshalAs(UnmanagedType.BStr)] string Key);
    }

    /// <summary>
    /// The WSH shell coclass (WScript.Shell), created through its CoClass interface.
    /// </summary>
    [ComImport, Guid("F935DC21-1CF0-11D0-ADB9-00C04FD58A0B"), CoClass(typeof(ScriptShellClass))]
    public interface IScriptShellInstance : IScriptShell
    {
    }

    /// <summary>
    /// Empty COM import of the shell coclass. Constructing it with new creates the COM object for
    /// this GUID, whose members are reached by casting to IScriptShellInstance.
    /// </summary>
    [ComImport, Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8"), ClassInterface(ClassInterfaceType.None)]
    public class ScriptShellClass
    {
    }
}
