/*
 * Wraps a Windows Toolhelp snapshot. The constructor without parameters captures all processes,
 * and the pid constructor captures the modules of one process. ProcessInfos walks the process
 * list; for each entry it opens the process through System.Diagnostics to read its WOW64 state,
 * debugger presence, main window title and token user, and leaves any item it can't read at its
 * default. Modules walks the module list. Both iterators read the one snapshot handle that Dispose
 * releases, so enumeration has to finish before disposal.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ComponentModel;
using Microsoft.Win32.SafeHandles;

public class ProcessSnapshot : IDisposable
{
	/// <summary>
	/// The handle comes back as a SafeFileHandle, so disposing it closes the snapshot.
	/// </summary>
	[DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeFileHandle CreateToolhelp32Snapshot(SnapshotFlags flags, UInt32 id);

    [DllImport("kernel32.dll", SetLastError=true)]
    private static extern Boolean Process32First(SafeHandle hSnapshot, ref ProcessEntry lppe);

    [DllImport( "kernel32.dll", SetLastError=true )]
    private static extern bool Module32First(SafeHandle hSnapshot, ref ModuleEntry lpme);

    [DllImport("kernel32.dll", SetLastError=true)]
    private static extern bool Module32Next(SafeHandle hSnapshot, ref ModuleEntry lpme);

    [DllImport("kernel32.dll", SetLastError=true, CallingConvention=CallingConvention.Winapi)]
	public static extern bool IsWow64Process([In] IntPtr hProcess, [Out, MarshalAs(UnmanagedType.Bool)] out bool wow64Process);

    [DllImport("kernel32.dll", SetLastError=true)]
    private static extern Boolean Process32Next(SafeHandle hSnapshot, ref ProcessEntry lppe);
	
	public class ProcessInfo
	{
		public readonly ProcessEntry entry;
		public readonly bool Is64Bit, IsBeingDebugged;
		public readonly string MainWindowTitle, UserName;

        [DllImport("kernel32.dll")]
        static extern bool ProcessIdToSessionId(int dwProcessId, out int pSessionId);

        public ProcessInfo(ProcessEntry e, bool w, bool d, string t, string un)
        {
            entry = e;
            Is64Bit = w;
            IsBeingDebugged = d;
            MainWindowTitle = t;
            UserName = un;
            // Strips the 13-character "NT AUTHORITY\" prefix, so "NT AUTHORITY\SYSTEM" becomes
            // "SYSTEM".
            if (UserName != null && UserName.StartsWith(@"NT AUTHORITY\"))
                UserName = UserName.Substring(13);
        }

        public string ExeFile { get { return entry.ExeFile;} }
        public int ProcessId { get { return entry.ProcessId; } }

        /// <summary>
        /// Looked up again on every read; -1 when the lookup fails.
        /// </summary>
        public int SessionId
        {
            get
            {
                int id;
                if (ProcessIdToSessionId(ProcessId, out id))
                    return id;
                else
                    return -1;
            }
        }

        public int ParentProcessId { get { return (int) entry.ParentProcessId; } }
	}

	#region  PInvoke Declarations
	[DllImport("Kernel32.dll", ExactSpelling = true, SetLastError=true)]
	static extern bool CheckRemoteDebuggerPresent(IntPtr process, out bool isDebuggerPresent);
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool OpenProcessToken(IntPtr ProcessHandle, UInt32 DesiredAccess, out Microsoft.Win32.SafeHandles.SafeFileHandle TokenHandle);
    /// <summary>
    /// TOKEN_QUERY is enough access to read the token's user identity.
    /// </summary>
    static UInt32 TokenAccess = TOKEN_QUERY;

    [Flags]
    private enum SnapshotFlags : uint
    {
        HeapList = 0x00000001,
        Process = 0x00000002,
        Thread = 0x00000004,
        Module = 0x00000008,
        Module32 = 0x00000010,
        All = (HeapList | Process | Thread | Module),
        Inherit = 0x80000000,
        NoHeaps = 0x40000000
    }

    /// <summary>
    /// Sequential layout in field order, matching the Toolhelp process entry; Size must be set
    /// before the first walk call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct ProcessEntry
    {
        public Int32 Size;
        public UInt32 UsageCount;
        public Int32 ProcessId;          // this process
        public IntPtr DefaultHeapId;
        public UInt32 ModuleId;          // associated exe
        public UInt32 ThreadCount;
        public UInt32 ParentProcessId;   // this process's parent process
        public Int32 PriorityClassBase;        // Base priority of process's threads
        public UInt32 Flags;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string ExeFile;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct ModuleEntry
    {
        public int Size;
        public uint UsageCount;
        public uint ModuleId;
        public uint ProcessId;
        public uint GlobalUsageCount;
        public IntPtr BaseAddress;
        public uint BaseSize;
        public IntPtr ModuleHandle;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string ModuleName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string ExePath;
    };

    const UInt32 TOKEN_QUERY = 0x0008;
	#endregion

	/// <summary>
	/// Starts true and is cleared when IsWow64Process throws; while true, the per-process WOW64
	/// query is made and its result counts.
	/// </summary>
	bool _suppressIsWow64 = true;
	/// <summary>
	/// While true, each process is checked for a remote debugger.
	/// </summary>
	bool _suppressIsDebugged = true;

	public ProcessSnapshot()
	{
        // An 8-byte pointer means this is a 64-bit process. Otherwise IsWow64Process reports
        // whether this 32-bit process runs on 64-bit Windows, and a throw turns the WOW64 probe
        // off.
        if (IntPtr.Size == 8)
            _weAreX64 = true;
        else try
		{
			IsWow64Process(Process.GetCurrentProcess().Handle, out _weAreX64);
		}
		catch
		{
			_suppressIsWow64 = false;
		}

		var flags = SnapshotFlags.Process;
        // For a process snapshot the id argument is ignored, so 0 is passed.
        _handle = CreateToolhelp32Snapshot(flags, 0);
	}

	public ProcessSnapshot(int pid)
	{
		if (IntPtr.Size == 8)
			_weAreX64 = true;
		else
			try
			{
				IsWow64Process(Process.GetCurrentProcess().Handle, out _weAreX64);
			}
			catch
			{
				_suppressIsWow64 = false;
			}

		// Module32 is added so that 32-bit modules are also listed when this process is 64-bit.
		var flags = SnapshotFlags.Module | SnapshotFlags.Module32;
        _handle = CreateToolhelp32Snapshot(flags, (UInt32) pid);
	}

	public IEnumerable<ProcessInfo> ProcessInfos
	{
		get
		{
			// An invalid handle, for example from a failed snapshot call, yields an empty sequence
			// instead of throwing.
			if (_handle.IsInvalid)
				yield break;
			
			// The API reads Size to know the structure version, so it is set before
			// Process32First.
			var pe = new ProcessEntry { Size = Marshal.SizeOf(typeof(ProcessEntry)) };

            if (Process32First(_handle, ref pe))
			{
				do
				{
                    bool is64 = false;
					bool remDbg = false;
					string title = null;
					string user = null;
					// GetProcessById or Handle can throw for processes that exited or deny access;
					// the outer catch swallows that, and the entry is still yielded with default
					// details.
					try
					{
						var proc = Process.GetProcessById(pe.ProcessId);
						IntPtr handle = proc.Handle;

						if (_suppressIsWow64)
						{
							try { IsWow64Process(handle, out is64); }
							catch { _suppressIsWow64 = false; }
						}
						if (_suppressIsDebugged)
						{
							CheckRemoteDebuggerPresent(handle, out remDbg);
						}

						title= proc.MainWindowTitle;

                        // Any failure reading the token or building the identity leaves user null.
                        try
                        {
                            SafeFileHandle tokenHandle;
                            OpenProcessToken(handle, TokenAccess, out tokenHandle);
                            using(tokenHandle)
                            using (var wi = new WindowsIdentity(tokenHandle.DangerousGetHandle()))
                            {
                                user =  wi.Name;
                            }
                        }
                        catch { }
                    }
					catch
					{}

                    // In a do-while, continue jumps to the Process32Next condition, so process id
                    // 0 is skipped while the walk still moves on.
                    if (pe.ProcessId == 0)
                        continue;

					// Is64Bit is true only when the probe is enabled, this process is 64-bit or
					// running under WOW64, and the target is not a WOW64 process. A 32-bit caller
					// on 32-bit Windows always reports false.
					yield return new ProcessInfo(pe, _suppressIsWow64 && _weAreX64 && !is64, remDbg, title, user);
				} while (Process32Next(_handle, ref pe));
			}
			else
				throw new Win32Exception();
		}
	}

	public IEnumerable<ModuleEntry> Modules
	{
		get
		{
			if (_handle.IsInvalid)
				yield break;

			var me = new ModuleEntry { Size = Marshal.SizeOf(typeof(ModuleEntry)) };
            if (!Module32First(_handle, ref me))
                throw new Win32Exception();

			// Because ModuleEntry is a struct, yield return hands out a copy, and the reused
			// variable can be refilled by Module32Next.
			do { yield return me; } while(Module32Next(_handle, ref me));
		}
	}

    /// <summary>
	/// Gets the path of the main module for the specified process
	/// </summary>
	/// <param name="pid">The unique identifier for the process</param>
	/// <returns>Path of the main process module, or null on failure.</returns>
	public static string GetMainModulePath(int pid)
	{
        try
        {
            // The using block disposes the snapshot even when the loop returns from inside it; the
            // first module entry is the one returned.
            using (var handle = new ProcessSnapshot(pid))
            {
                foreach (var moduleEntry in handle.Modules)
                    return moduleEntry.ExePath;
            }
            return null;
        }
        catch { return null; }
    }

    public void Dispose()
    {
        _handle.Dispose();
    }

    /// <summary>
    /// Shared by both iterators and by Dispose.
    /// </summary>
    private readonly SafeHandle _handle;
	private bool _weAreX64;
}
