namespace ZalmeZa.Debugging
{
    /// <summary>
    /// Plain mutable struct with no constructor, so default has zero radixes, null separator and
    /// false unescape; fields are copied on assignment.
    /// </summary>
    public struct PortableValueFormattingOptions
    {
        public int PrimaryRadix;//base used for integers display, if PortableValue is a plain integer
        public int SecondaryRadix;//alternative base used for integers display, if PortableValue is a plain integer

        /// <summary>
        /// Null when the struct is defaulted.
        /// </summary>
        public string GroupSeparator;//used as a number group separator in integers display (must use several characters so that it can be escaped)

        /// <summary>
        /// If PortableValue is a string this parameter specifies if '\x##' substrings where #s are hex digits is to be interpreted as 8bit symbols (not utf-8 chars)
        /// </summary>
        public bool Unescape8BitCharacters;
        public int FPDecimalPlaces;//digits shown after the decimal point of floating-point values
        public int MaximumStringLength;//strings longer than this are cut; zero or less means no limit
    }
}
