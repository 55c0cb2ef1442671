/// <summary>
/// Adapts the string table types to the IStringTableWriter and IStringTableReader interfaces. The
/// writer collects names in a StringTableBuilder and returns its bytes. The reader wraps bytes,
/// taken from an array or a BinaryCursor, in a StringTable that is read by offset.
/// </summary>
public static class ProviderAdapters
{
    public class ByteSourceAdapter : IStringTableWriter
    {
        public int GetIdentifier(string name)
        {
            return _builder.GetOrAdd(name);
        }

        public byte[] GetPayload()
        {
            return _builder.ToArray();
        }

        private StringTableBuilder _builder = new StringTableBuilder();
    }

    public class EncodedTextReader : IStringTableReader
    {
        private StringTable _table;

        public EncodedTextReader(ref BinaryCursor cursor, int length)
        {
            _table = new StringTable(cursor.ReadBytes(length));
        }

        public EncodedTextReader(byte[] data)
        {
            _table = new StringTable(data);
        }

        public string ReadString(int offset)
        {
            return _table.GetString(offset);
        }
    }
}
