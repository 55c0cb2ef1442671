using MeldeTia.Settings;

namespace ZalmeZa.SymbolIndexes
{
	/// <summary>
	/// Stored as a byte, so there are at most 256 members.
	/// </summary>
	public enum IndexableNameSubtype : byte
	{
		None, //This must remain 0 so that we don't create any indexes when searching for none.

		[DisplayInfo("Namespaces", null)]
		Namespace,
		[DisplayInfo("Classes/Structs", null)]
		Class,
		[DisplayInfo("Functions/Methods", null)]
		Function,
		[DisplayInfo("Fields", null)]
		Variable,
		[DisplayInfo("Constants", null)]
		Constant,
		CSharpProperty,
		CSharpDelegate,

		/// <summary>
		/// Limit sits after the last real kind and gives their count; new kinds must go before it.
		/// </summary>
		Limit
	}
}
