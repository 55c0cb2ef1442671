using MeldeTia.Settings;
using MeldeTia;

namespace ZalmeZa.Tools
{
	/// <summary>
	/// Regexes used to recognize CMake output lines, plus variables that reveal the toolchain.
	/// </summary>
	public struct CMakeRegexes
	{
		public SerializableCompiledRegex Message;
		/// <summary>This is a "message" item that does not contain the file name: it started right at "Error at:".</summary>
		public SerializableCompiledRegex GenericMessage;
		public SerializableCompiledRegex MessageLine;
		public SerializableCompiledRegex CallStackStart;
		public SerializableCompiledRegex CallStackEntry;
		public SerializableCompiledRegex SeeAlso;
		public SerializableCompiledRegex BuildingSingleFile;
		public CMakeToolchainDetectionVariable[] ToolchainDetectionVariables;
	}
	
	/// <summary>
	/// Names a CMake variable together with the executable suffix used with it.
	/// </summary>
	public struct CMakeToolchainDetectionVariable
	{
		public string VariableName;
		public string ExeSuffix;
	}

	
}
