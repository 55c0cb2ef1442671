/// <summary>
/// Provides a frame lookup key whose subclasses must define their own equality and hashing, with
/// one address-based variant. SourceLineSet groups key-value source lines, each with an optional
/// confidence.
/// </summary>
public abstract class FrameKey
{
    public abstract override int GetHashCode();
    public abstract override bool Equals(object obj);

    public class AddressKey : FrameKey
    {
        public readonly ulong Address;
        public readonly bool IsFunction;

        public AddressKey(ulong address, bool isFunction)
        {
            Address = address;
            IsFunction = isFunction;
        }

        public override bool Equals(object obj)
        {
            var other = obj as AddressKey;
            // Both the address and the function flag must match, so a function key and a plain key
            // at the same address differ.
            return other != null && Address == other.Address && IsFunction == other.IsFunction;
        }

        public override int GetHashCode()
        {
            // Starts from a fixed seed, then folds in the address hash and the flag hash,
            // multiplying by -1521134295 before each step.
            return (unchecked(2043092676 * -1521134295) + Address.GetHashCode()) * -1521134295 + IsFunction.GetHashCode();
        }

        public override string ToString()
        {
            // Prints the address as 16 hex digits and a space, then [function] when set, such as
            // 0x00000000004010a0 [function].
            return string.Format("0x{0:x16} ", Address) + (IsFunction ? "[function]" : "");
        }
    }
}

public struct SourceLineSet
{
    public SourceLine[] Lines;

    public SourceLineSet(params SourceLine[] lines)
    {
        Lines = lines;
    }

    public override string ToString()
    {
        // A null Lines formats as empty text, giving "( lines)".
        return string.Format("({0} lines)", Lines?.Length);
    }

    public struct SourceLine
    {
        readonly string _key;
        readonly string _value;
        readonly double _confidence;

        public string Key { get { return _key; } }
        public string Value { get { return _value; } }
        public double Confidence { get { return _confidence; } }

        /// <summary>
        /// The default confidence of -1 means no confidence; any value of 0 or more counts as set.
        /// </summary>
        public bool HasConfidence => Confidence >= 0;

        public SourceLine(string key, string value, double confidence = -1)
        {
            _key = key;
            _value = value;
            _confidence = confidence;
        }

        public override string ToString()
        {
            return Key + ": " + Value;
        }
    }
}
