// Stand-in for the C/C++ code-intelligence engine (the CppProjectEngine library and its
// VisualGdbLanguageService) that part 006 is built on. The engine is outside code that no package
// serves; this file holds only the members that 006 calls, so that the CMake driver and the C/C++
// language service can be built and run. It parses and indexes nothing.
namespace CppProjectEngine.Interfaces
{
	/// <summary>
	/// What the component registry hands to a code services driver's constructor.
	/// </summary>
	public class VisualGdbLanguageServiceProps
	{
	}
}
