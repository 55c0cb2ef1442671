/// <summary>
/// Which symbols of an ELF symbol table are read, and whether the Thumb bit is cleared from ARM addresses.
/// </summary>
public class SymbolFilter
{
	public bool SkipZeroValuedSymbols;
	public bool AllowNullSymbolNames;
	public bool AllowDollarSymbols;
	public bool StripThumbBit;
	/// <summary>
	/// Also adds the ranges that linker-style name_start, name_end and name_size markers describe.
	/// </summary>
	public bool IncludeLocations;

	/// <summary>
	/// Named symbols, mapping symbols ($a, $t, $d) left out.
	/// </summary>
	public static readonly SymbolFilter Default = new SymbolFilter { StripThumbBit = true };

	public static readonly SymbolFilter All = new SymbolFilter { AllowNullSymbolNames = true, AllowDollarSymbols = true, StripThumbBit = true, IncludeLocations = true };
}
