/// <summary>
/// The reference of a symbol to its type: the offset of the type's debug entry, kept plus one so that zero means none.
/// </summary>
public struct TypeReference
{
	public readonly uint RawValue;

	TypeReference(uint rawValue)
	{
		RawValue = rawValue;
	}

	public static readonly TypeReference None = default(TypeReference);

	public static TypeReference FromRaw(uint rawValue) => new TypeReference(rawValue);

	public static TypeReference FromOffset(ulong offset) => new TypeReference((uint)offset + 1);

	public bool IsValid => RawValue != 0;

	public ulong Offset => RawValue - 1;

	public override string ToString() => IsValid ? "0x" + Offset.ToString("x") : "(none)";
}
