using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// Represents a container that allows to execute Windows processes atomically.
/// </summary>
public class JobObject : IDisposable
{
	private SafeFileHandle job;

	/// <summary>
	/// Creates a new <see cref="JobObject"/> instance on the primary platform and returns null otherwise. Internally calls CreateJobObject API.
	/// </summary>
	/// <param name="killOnJobClose">
	/// If set to <c>true</c> kills all processes on job close.
	/// </param>
	public static IDisposable Create(bool killOnJobClose, params Process[] objectsToAdd)
	{
		// Callers must handle a null result on other platforms.
		if(!PlatformInfo.IsPrimaryPlatform)
			return null;
		return new JobObject(killOnJobClose, objectsToAdd);
	}


	/// <summary>
	/// Sets the kill-on-close limit before adding processes, so every added process falls under it.
	/// </summary>
	JobObject(bool killOnJobClose, params Process[] objectsToAdd)
	{
		// An unnamed job with default security.
		job = CreateJobObject(IntPtr.Zero, null);
		if (killOnJobClose)
		{
			ExtendedLimits info = new ExtendedLimits();
			int length;
			// Reads the current limits first so setting the flag keeps every other limit as it
			// was.
			if (QueryInformationJobObject(job, JobObjectInfoClass.ExtendedLimitInformation, ref info, Marshal.SizeOf(info), out length))
			{
				info.Basic.LimitFlags |= JobLimitFlags.KillOnJobClose;
				SetInformationJobObject(job, JobObjectInfoClass.ExtendedLimitInformation, ref info, Marshal.SizeOf(info));
			}
		}
		if (objectsToAdd != null)
			foreach (Process process in objectsToAdd)
				AssignProcess(process);
	}

	[DllImport("kernel32.dll", EntryPoint = "CreateJobObject", CharSet = CharSet.Unicode)]
	static extern SafeFileHandle CreateJobObject(IntPtr lpJobAttributes, string name);

	/// <summary>
	/// Adds a new Process instance to the current job object container.
	/// </summary>
	/// <param name="process">
	/// Instance of a <see cref="System.Diagnostics.Process"/> object to be added.
	/// </param>
	/// <returns>
	/// A <see cref="System.Boolean"/> value indicating whether the process was added or no.
	/// </returns>
	public bool AssignProcess(Process process)
	{
		// Returns false on failure; the constructor ignores this result.
		return AssignProcessToJobObject(job, process.Handle);
	}

	[DllImport("kernel32.dll", EntryPoint = "AssignProcessToJobObject", SetLastError = true)]
	static extern bool AssignProcessToJobObject(SafeFileHandle job, IntPtr process);

	/// <summary>
	/// Closing the last handle to the job terminates its processes when KillOnJobClose was set.
	/// </summary>
	public void Dispose()
	{
		job.Dispose();
	}

	[StructLayout(LayoutKind.Sequential)]
	struct IoCounters
	{
		public UInt64 ReadOperationCount;
		public UInt64 WriteOperationCount;
		public UInt64 OtherOperationCount;
		public UInt64 ReadTransferCount;
		public UInt64 WriteTransferCount;
		public UInt64 OtherTransferCount;
	}

	[DllImport("kernel32.dll", EntryPoint = "SetInformationJobObject", SetLastError = true)]
	static extern bool SetInformationJobObject(SafeFileHandle hJob, JobObjectInfoClass infoType, ref ExtendedLimits lpJobObjectInfo, Int32 cbJobObjectInfoLength);

	[DllImport("kernel32.dll", EntryPoint = "QueryInformationJobObject", SetLastError = true)]
	static extern bool QueryInformationJobObject(SafeFileHandle hJob, JobObjectInfoClass infoType, ref ExtendedLimits lpJobObjectInfo, Int32 cbJobObjectInfoLength, out int lpReturnLength);

	/// <summary>
	/// Basic limit information for a job object.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	struct BasicLimits
	{
		public long PerProcessUserTimeLimit;
		public long PerJobUserTimeLimit;
		public JobLimitFlags LimitFlags;
		public UIntPtr MinimumWorkingSetSize;
		public UIntPtr MaximumWorkingSetSize;
		public uint ActiveProcessLimit;
		public long Affinity;
		public uint PriorityClass;
		public uint SchedulingClass;
	}

	[Flags]
	enum JobLimitFlags : uint
	{
		WorkingSet = 1u,
		ProcessTime = 2u,
		JobTime = 4u,
		ActiveProcess = 8u,
		Affinity = 16u,
		PriorityClass = 32u,
		PreserveJobTime = 64u,
		SchedulingClass = 128u,
		ProcessMemory = 256u,
		JobMemory = 512u,
		DieOnUnhandledException = 1024u,
		BreakawayOk = 2048u,
		SilentBreakaway = 4096u,
		//
		// Summary:
		//     Terminates all processes associated with the job when the last handle to the job is closed.
		KillOnJobClose = 8192u,
		SubsetAffinity = 16384u,
		JobReadRate = 65536u,
		JobWriteRate = 131072u,
		RateControl = 262144u
	}


	/// <summary>
	/// Field order and types must match the native extended-limit layout, or the query and set
	/// calls pass a wrong size.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	struct ExtendedLimits
	{
		public BasicLimits Basic;
		public IoCounters Io;
		public UIntPtr ProcessMemoryLimit;
		public UIntPtr JobMemoryLimit;
		public UIntPtr PeakProcessMemoryUsed;
		public UIntPtr PeakJobMemoryUsed;
	}


	enum JobObjectInfoClass
	{
		AssociateCompletionPort = 7,
		BasicLimitInformation = 2,
		BasicUiRestrictions = 4,
		EndOfJobTime = 6,
		ExtendedLimitInformation = 9,
		SecurityLimitInformation = 5,
		GroupInformation = 11,
	}
}



/// <summary>
/// Provides an extension that allows to obtain a <see cref="System.Threading.WaitHandle"/>
/// for a running process.
/// </summary>
public static class ProcessExtensions
{
	/// <summary>
	/// Returns a <see cref="System.Threading.WaitHandle"/> for the given process.
	/// </summary>
	/// <param name="process">
	/// A <see cref="System.Diagnostics.Process"/> to extend with.
	/// </param>
	/// <returns>
	/// A <see cref="System.Threading.WaitHandle"/> object.
	/// </returns>
	public static System.Threading.WaitHandle ToWaitHandle(this System.Diagnostics.Process process)
	{
		// The event wraps the process handle without owning it, so the Process must outlive the
		// wait handle.
		return new System.Threading.ManualResetEvent(false) { SafeWaitHandle = new SafeWaitHandle(process.Handle, false) };
	}
}

/// <summary>
/// Represents a process-linked event. Allows to track process termination
/// and event firing on any thread.
/// </summary>
public class ProcessWaitHandle : System.Threading.EventWaitHandle
{
	private readonly System.Diagnostics.Process process;

	/// <summary>
	/// Creates a new <see cref="ProcessWaitHandle"/> instance.
	/// </summary>
	/// <param name="process">
	/// A running process.
	/// </param>
	public ProcessWaitHandle(System.Diagnostics.Process process) : base(false, System.Threading.EventResetMode.ManualReset)
	{
		this.process = process;
		// The process field keeps the Process alive while this handle borrows its native handle.
		this.SafeWaitHandle = new Microsoft.Win32.SafeHandles.SafeWaitHandle(process.Handle, false);
	}
}
