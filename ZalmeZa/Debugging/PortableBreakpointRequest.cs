using ZalmeZa.Debugging;
using System.Xml.Serialization;
using ZalmeZa.Documents;

namespace ZalmeZa.Debugging
{
	/// <summary>An abstraction for a breakpoint set in code</summary>
	[XmlInclude(typeof(PortableBreakpointRequest.BySourceLocation))]
	[XmlInclude(typeof(PortableBreakpointRequest.BySymbol))]
	[XmlInclude(typeof(PortableBreakpointRequest.Data))]
	public abstract class PortableBreakpointRequest
	{
		/// <summary>
		/// True selects the short heading form. False gives the sentence form starting with
		/// "Triggered".
		/// </summary>
		public abstract string FormatStopReason(bool fCapitalizeTriggered = false);
		protected PortableBreakpointRequest() { }

		/// <summary>Breakpoint based on the source location</summary>
		public class BySourceLocation : PortableBreakpointRequest
		{
			public DebuggerSourceLocation Location;
			public override string FormatStopReason(bool fCapitalizeTriggered = false)
			{
				// The short form uses only the file name and one-based line. The long form uses
				// the location's ToString, which prints the full File followed by the line.
				return fCapitalizeTriggered ? "Breakpoint in " + Location.File.FileName + ":" + Location.OneBasedLine : "Triggered a breakpoint at " + Location;
			} }
		/// <summary>Any breakpoint set not at specific source location - symbol, disassembly, data, etc.</summary>
		public abstract class NonSourceBased : PortableBreakpointRequest
		{ }
		/// <summary>Breakpoint set by a symbol name. Breakpoints on managed code frequently use that</summary>
		public class BySymbol : NonSourceBased
		{
			public string SymbolName;
			public override string FormatStopReason(bool fCapitalizeTriggered = false)
			{
				return fCapitalizeTriggered ? "Function breakpoint in '" + SymbolName + "'" : "Triggered a function breakpoint in '" + SymbolName + "'";
			} }
		/// <summary>Breakpoint set by address / offset</summary>
		public class ByAssemblyLocation : NonSourceBased
		{
			public string SymbolName;
			public ulong Offset;
			public override string FormatStopReason(bool fCapitalizeTriggered = false)
			{
				// Neither form includes SymbolName or Offset.
				return fCapitalizeTriggered ? "Disassembly breakpoint" : "Triggered a breakpoint set via disassembly";
			} }
		/// <summary>Breakpoint set to monitor a data location. Very rarely needed and not always detectable (need the expression or a physical address)</summary>
		public class Data : NonSourceBased
		{
			public string Expression; public ulong? KnownAddress; public int OptionalSize;
			/// <summary>
			/// An empty Expression counts as absent. The text then falls back to KnownAddress, e.g.
			/// 0x1000 gives "When value at 0x1000 changes", and then to a generic text.
			/// </summary>
			public string Label { get {
				return !string.IsNullOrEmpty(Expression) ? "When '" + Expression + "' changes" : (KnownAddress.HasValue ? $"When value at 0x{KnownAddress.Value:X} changes" : "When data changes");
			} }
			public override string FormatStopReason(bool fCapitalizeTriggered = false)
			{
				// Uses the same fallback order as Label; with neither, the reason carries no
				// location at all.
				string location = !string.IsNullOrEmpty(Expression) ? " in '" + Expression + "'" : (KnownAddress.HasValue ? $" at 0x{KnownAddress.Value:X}" : "");
				return fCapitalizeTriggered ? "Data breakpoint" + location : "Triggered a data breakpoint" + location;
			} }
	}
}
