/*
 * Defines the shared enumerations for connection, review, breakpoint, trace, export, access,
 * logging, severity, cache and error states. Enums marked [Flags] use power-of-two members so they
 * combine with bitwise OR, and some of them also name common combinations. The other enums number
 * their members from zero, except ErrorCode, whose values are spaced apart.
 */
using System;

public enum ConnectionState
{
    Disconnected = 0,
    Connected = 1,
}

public enum ReviewStatus
{
    None = 0,
    Pending = 1,
    Approved = 2,
}

[Flags]
public enum BreakpointFlags
{
    None = 0,
    Enabled = 1,
    Conditional = 2,
    Hit = 4,
    Logging = 8,
    Temporary = 16,
    /// <summary>
    /// 65535 sets the low sixteen bits, so All covers the five named flags and the unnamed bits
    /// above them.
    /// </summary>
    All = 65535,
}

[Flags]
public enum TraceMode
{
    Off = 0,
    Basic = 1,
    Detailed = 2,
    /// <summary>
    /// Full is 3, which is Basic and Detailed combined, so testing for Full needs both bits set.
    /// </summary>
    Full = 3,
}

[Flags]
internal enum LayoutFlags
{
    Wrap = 1,
    Indent = 2,
}

public enum FetchDirection
{
    BeforeAnchor = 0,
    AfterAnchor = 1,
    AfterAnchorIncludingAnchor = 2,
}

public enum HistoryDirection
{
    Simple = 0,
    Detailed = 1,
    Forward = 2,
}

[Flags]
public enum ExportOptions
{
    None = 0,
    IncludeHeaders = 1,
    IncludeData = 2,
    Compress = 4,
}

[Flags]
public enum FeatureFlags
{
    None = 0,
    Read = 1,
    Write = 2,
    Execute = 4,
    Delete = 8,
    Admin = 16,
    /// <summary>
    /// Extended is 4096, bit 12, so the bits between Admin and Extended are left unnamed.
    /// </summary>
    Extended = 4096,
}

public enum ExportFormat
{
    Text = 0,
    Csv = 1,
    Json = 2,
}

public enum SearchMode
{
    Exact = 0,
    Fuzzy = 1,
}

[Flags]
public enum AccessFlags
{
    None = 0,
    Read = 1,
    Write = 2,
    /// <summary>
    /// ReadWrite equals Read | Write, so HasFlag(ReadWrite) is true only when both bits are set.
    /// </summary>
    ReadWrite = 3,
}

public enum SplitMode
{
    None = 0,
    Horizontal = 1,
}

public enum TextAlignment
{
    Left = 0,
    Right = 1,
}

public enum Priority
{
    Low = 0,
    Normal = 1,
    High = 2,
    Critical = 3,
}

public enum TokenKind
{
    Unknown = 0,
    Identifier = 1,
    Keyword = 2,
    Number = 3,
    String = 4,
    Operator = 5,
    Comment = 6,
    Definition = 7,
    DefinitionWithBody = 8,
    References = 9,
    Overrides = 10,
    ChildClasses = 11,
    TypeDeclaration = 12,
}

public enum ExpansionChangeSource
{
    Program = 0,
    User = 1,
}

public enum Alignment
{
    Start = 0,
    Center = 1,
    End = 2,
}

public enum Weekday
{
    /// <summary>
    /// The members run Sunday through Saturday from 0 to 6, the same order and values as
    /// System.DayOfWeek.
    /// </summary>
    Sunday = 0,
    Monday = 1,
    Tuesday = 2,
    Wednesday = 3,
    Thursday = 4,
    Friday = 5,
    Saturday = 6,
}

public enum LogLevel
{
    Trace = 0,
    Debug = 1,
    Info = 2,
    Error = 3,
}

[Flags]
public enum ReadOptions
{
    None = 0,
    Strict = 1,
    Buffered = 2,
    Cached = 4,
}

[Flags]
public enum SaveFlags
{
    None = 0,
    Overwrite = 1,
}

public enum OffsetUnit
{
    Utf8Bytes = 0,
    Characters = 1,
}

public enum CompressionLevel
{
    None = 0,
    Fast = 1,
}

public enum AssertMode
{
    Default = 0,
    Always = 1,
    Never = 2,
}

[Flags]
public enum OutputFlags
{
    None = 0,
    Verbose = 1,
    Quiet = 2,
    Summary = 4,
}

[Flags]
public enum ParseFlags
{
    None = 0,
    Strict = 1,
    Lenient = 2,
    /// <summary>
    /// Full is 3, the OR of Strict and Lenient.
    /// </summary>
    Full = 3,
}

public enum CacheEntryChange
{
    None = 0,
    Added = 1,
    Removed = 2,
    Modified = 3,
}

public enum ResultCode
{
    /// <summary>
    /// Success is the only member, so any other value is unnamed and prints as its number.
    /// </summary>
    Success = 0,
}

[Flags]
public enum TraceEventFlags
{
    None = 0,
    Call = 1,
    Return = 2,
    Exception = 4,
    Thread = 8,
    Module = 16,
    Line = 32,
    Memory = 64,
    Register = 128,
    Timing = 256,
    /// <summary>
    /// Each member takes its own bit from 1 to 512, so any mix of the ten flags fits in the low ten
    /// bits.
    /// </summary>
    Custom = 512,
}

public enum SearchScope
{
    Document = 0,
    Project = 1,
    Solution = 2,
}

public enum Severity
{
    None = 0,
    Hint = 1,
    Info = 2,
    Warning = 3,
    Error = 4,
}

public enum MessageKind
{
    Unknown = 0,
    Info = 1,
    Warning = 2,
    Error = 3,
    Build = 4,
    Test = 5,
    Debug = 6,
    Trace = 7,
    Output = 8,
}

public enum SingleOption
{
    Default = 0,
    Throw = 1,
}

[Flags]
public enum MatchFlags
{
    None = 0,
    CaseSensitive = 1,
    WholeWord = 2,
    Regex = 4,
    Multiline = 8,
}

[Flags]
public enum PrintFlags
{
    None = 0,
    Header = 1,
    Footer = 2,
    Border = 4,
}

public enum Direction
{
    Ascending = 0,
    Descending = 1,
}

public enum PanelLayoutKind
{
    Stack = 0,
    Grid = 1,
    Canvas = 2,
    Dock = 3,
}

[Flags]
public enum CacheFlags
{
    None = 0,
    Read = 1,
    Write = 2,
    Evict = 4,
}

public enum ExecutionState
{
    Idle = 0,
    Running = 1,
    Paused = 2,
    Finished = 3,
}

public enum ErrorCode
{
    None = 0,
    General = 1000,
    Io = 2000,
    FileNotFound = 2010,
    Network = 3000,
    Timeout = 3010,
    Internal = 4000,
}

public enum ElementVisibility
{
    Hidden = 0,
    Visible = 1,
    Collapsed = 2,
}

public enum ButtonKind
{
    None = 0,
    Ok = 1,
    Cancel = 2,
    Yes = 3,
}

[SerializedEnum]
public enum Capability
{
    None = 0,
    Read = 1,
    Write = 2,
    Execute = 4,
    Admin = 8,
    Debug = 16,
}

[Flags]
public enum ShareFlags
{
    None = 0,
    Read = 1,
    Write = 2,
    Delete = 4,
    Exclusive = 8,
}
