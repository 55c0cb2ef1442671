using System;
using System.Collections.Generic;
using VisualGDBExtensibility;

namespace VisualGDB.GUI.Portable.Debugging
{
	public enum GDBSessionActivationReason
	{
		SessionStarted,
		UserRequest,
	}

	public static class GDBSessionToolControl
	{
		/// <summary>
		/// The GDB session window: the session it shows and its progress.
		/// </summary>
		public class ModelImpl : IToolWindowContent, IDisposable
		{
			readonly ISystematicNode _Node;

			public ModelImpl(ISystematicNode node, HostServices services, SessionManager sessions)
			{
				_Node = node;
				GdbSessionWindowTracker.Instance.Track(this);
			}

			public GDBSessionActivationReason? LastActivation { get; private set; }

			public void Activate(GDBSessionActivationReason? reason) => LastActivation = reason;

			public IProgressSource Progress { get; } = new SessionProgress();

			public GdbSessionWrapper SessionWrapper { get; private set; }

			public GdbSession Session { get; private set; }

			public event EventHandler Disposed;

			public void SetSessionWrapperFromGUIThread(GdbSessionWrapper wrapper) => SessionWrapper = wrapper;

			public void OnSessionStarting(GdbSession session) => Session = session;

			public void Dispose() => Disposed?.Invoke(this, EventArgs.Empty);

			class SessionProgress : IProgressSource
			{
			}
		}
	}
}

namespace VisualGDB.GUI.Portable.Embedded.PeripheralRegisters
{
	public static class HardwareRegistersToolControl
	{
		/// <summary>
		/// The peripheral registers window.
		/// </summary>
		public class ControllerImpl : IToolWindowContent
		{
			public ControllerImpl(ISystematicNode node, HostServices services)
			{
			}
		}
	}
}

namespace VisualGDB.GUI.Portable.ToolWindows
{
	public static class CombinedOutputToolControl
	{
		/// <summary>
		/// The plug-in's output window: the debug environment's output.
		/// </summary>
		public class ControllerImpl : IToolWindowContent
		{
			public readonly DebugEnvironment Environment;

			public ControllerImpl(ISystematicNode node, DebugEnvironment environment)
			{
				Environment = environment;
			}
		}
	}

	public static class XSCTSessionToolControl
	{
		/// <summary>
		/// The XSCT (Xilinx command-line tool) session window.
		/// </summary>
		public class ControllerImpl : IToolWindowContent
		{
			public ControllerImpl(ISystematicNode node)
			{
			}

			public XSCTLaunchOptions AttachedSession { get; private set; }

			public void AttachSession(XSCTLaunchOptions options) => AttachedSession = options;
		}
	}
}

namespace VisualGDBExtensibility.LiveWatch
{
	public enum ScalarVariableType
	{
		UInt8,
		Int8,
		UInt16,
		Int16,
		UInt32,
		Int32,
		UInt64,
		Int64,
		Float,
		Double,
		Enum8,
		Enum16,
		Enum32,
		Enum64,
	}
}

/// <summary>
/// How an XSCT session is started.
/// </summary>
public class XSCTLaunchOptions
{
}
