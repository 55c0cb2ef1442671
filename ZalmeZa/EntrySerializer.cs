/// <summary>
/// Writes and reads the fields of a symbol entry that have a type of their own: the type
/// reference and the source file, both as 4-byte values.
/// </summary>
public static class EntrySerializer
{
	public static void Write(ref FixedBufferWriter writer, TypeReference type)
	{
		writer.Write(type.RawValue);
	}

	public static void Write(ref FixedBufferWriter writer, SourceFile file)
	{
		writer.Write(file.Index);
	}

	public static TypeReference ReadTypeReference(ref ByteReader reader) => TypeReference.FromRaw(reader.ReadUInt32());

	public static SourceFile ReadSourceFile(ref ByteReader reader) => new SourceFile { Index = reader.ReadUInt32() };
}
