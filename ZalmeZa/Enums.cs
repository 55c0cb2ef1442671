using System;

/// <summary>
/// Members are single bits, so they combine; Echo together with Highlight is 1 + 4 = 5.
/// </summary>
[Flags]
public enum OutputFlags2 : int
{
    None = 0,
    Echo = 1,
    Wrap = 2,
    Highlight = 4,
}

public enum ToggleMode : int
{
    Off = 0,
    On = 1,
}

public enum ResultKind : int
{
    Success = 0,
    Failure = 1,
}

/// <summary>
/// Zero is the only named value, so any set bit carries no named meaning here.
/// </summary>
[Flags]
public enum LookupFlags : int
{
    None = 0,
}

/// <summary>
/// Every named member is a distinct power of two, so any subset combines without overlap; Hex with
/// Signed is 2 + 8 = 10. The value 4 has no name.
/// </summary>
[Flags]
public enum ExpressionOptions : int
{
    None = 0,
    Quoted = 1,
    Hex = 2,
    Signed = 8,
    Verbose = 16,
    Lazy = 32,
    Cached = 64,
    Raw = 128,
}

public enum ScrollUnit : int
{
    LineBack = 0,
    LineForward = 1,
    PageBack = 2,
    PageForward = 3,
    Wheel = 4,
    Thumb = 5,
}

[Flags]
public enum SearchFlags : int
{
    None = 0,
    CaseSensitive = 1,
    WholeWord = 2,
}

[Flags]
public enum ReadOptions2 : int
{
    None = 0,
    Buffered = 1,
    Shared = 2,
}

/// <summary>
/// No member is zero, so default(RenderFlags) is 0, which means neither Bold nor Italic is set, and
/// ToString() prints "0".
/// </summary>
[Flags]
public enum RenderFlags : int
{
    Bold = 1,
    Italic = 2,
}

public enum TextAlignment2 : int
{
    Left = 0,
    Right = 1,
}

[Flags]
public enum ParseOptions : int
{
    None = 0,
    Recursive = 1,
    IgnoreErrors = 2,
}

/// <summary>
/// These are bit flags, so states can be stored together; Running with Paused is 1 + 2 = 3.
/// </summary>
[Flags]
public enum ProcessFlags : int
{
    None = 0,
    Running = 1,
    Paused = 2,
    Stopped = 4,
}

[Flags]
public enum InputModes : int
{
    None = 0,
}

/// <summary>
/// The tags of the ELF .dynamic section (DT_NULL, DT_NEEDED, ...). Null is 0, so a field that was
/// never assigned reads as Null.
/// </summary>
public enum ElfDynamicTag : int
{
    Null = 0,
    Needed = 1,
    PltRelSize = 2,
    PltGot = 3,
    Hash = 4,
    StrTab = 5,
    SymTab = 6,
    Rela = 7,
    RelaSize = 8,
    RelaEnt = 9,
    StrSize = 10,
    SymEnt = 11,
    Init = 12,
    Fini = 13,
    SoName = 14,
    RPath = 15,
    Symbolic = 16,
    Rel = 17,
    RelSize = 18,
    RelEnt = 19,
    PltRel = 20,
    Debug = 21,
    TextRel = 22,
    JmpRel = 23,
    BindNow = 24,
    InitArray = 25,
    FiniArray = 26,
    InitArraySize = 27,
    FiniArraySize = 28,
    RunPath = 29,
    Flags = 30,
    Encoding = 32,
    PreInitArray = 32,
    PreInitArraySize = 33,
}

public enum ReadMode : int
{
    Text = 0,
    Binary = 1,
}

[EnumMarker]
public enum ExportMode : int
{
    None = 0,
    Compact = 1,
    Full = 2,
}

public enum SortOrder3 : int
{
    Ascending = 0,
    Descending = 1,
}

public enum SearchScope2 : int
{
    Document = 0,
    Project = 1,
}

public enum ConversionMode : int
{
    None = 0,
    Truncate = 1,
    Round = 2,
    Saturate = 3,
}

/// <summary>
/// Bits combine freely; Selection with Reversed is 1 + 4 = 5, and all six bits together are 63.
/// </summary>
[Flags]
public enum ContextFlags : int
{
    None = 0,
    Selection = 1,
    Ordered = 2,
    Reversed = 4,
    Wrapped = 8,
    Modified = 16,
    Locked = 32,
}

/// <summary>
/// How much of an outline node a snippet quotes: nothing, its condensed declaration, its header
/// and closing around its expanded children, or the whole node.
/// </summary>
public enum QuoteDetail : int
{
    None = 0,
    Condensed = 1,
    Expanded = 2,
    Whole = 3,
}

[Flags]
public enum StyleFlags : int
{
    None = 0,
    Underline = 1,
    Strikethrough = 2,
    Overline = 4,
    Bold = 8,
}

public enum Visibility2 : int
{
    Hidden = 0,
    Visible = 1,
}

[Flags]
public enum LoadOptions : int
{
    None = 0,
    Cached = 1,
    Async = 2,
}

public enum ColorScheme : int
{
    Default = 0,
    Light = 1,
    Dark = 2,
    HighContrast = 3,
    Custom = 4,
}

public enum InsertMode : int
{
    Before = 0,
    After = 1,
}

/// <summary>
/// What a filter's outcome asks of the filtered tree: leave children that are not yet created
/// alone (when every filter asks it), expand the path to the node, or not expand the node itself.
/// </summary>
[Flags]
public enum FilterOutcomeFlags : int
{
    None = 0,
    SkipUncreatedChildren = 1,
    ExpandPath = 2,
    DoNotExpand = 4,
}

public enum CaretStyle : int
{
    None = 0,
    Block = 1,
    Underscore = 2,
}

/// <summary>
/// The flags of a TraceEventData: its text stands without the owner's name, and (in the file) a
/// sequence number follows the event.
/// </summary>
[Flags]
public enum TraceEventDataFlags : int
{
    None = 0,
    StandaloneText = 1,
    HasSequence = 2,
}

public enum KeyAction : int
{
    None = 0,
    Accept = 1,
    Cancel = 2,
    Navigate = 3,
    // The keys that the editor's completion popup hands to the completion handler.
    Up = 4,
    Down = 5,
    PageUp = 6,
    PageDown = 7,
}

public enum ErrorSeverity : int
{
    None = 0,
    Info = 1,
    Warning = 2,
    Error = 10,
    Fatal = 10,
    Trace = 12,
    Debug = 13,
    Critical = 15,
}

public enum Status : int
{
    Unknown = 0,
    Pending = 1,
    Running = 2,
    Done = 3,
    Failed = 4,
}

/// <summary>
/// There are ten single bits from 1 to 512, so all of them together are 1023, well inside int.
/// </summary>
[Flags]
public enum Permissions : int
{
    None = 0,
    Read = 1,
    Write = 2,
    Execute = 4,
    Delete = 8,
    Create = 16,
    Rename = 32,
    Move = 64,
    Copy = 128,
    Share = 256,
    Admin = 512,
}

public enum OutputKind : int
{
    Text = 0,
    Binary = 1,
}

public enum MessageKind2 : int
{
    None = 0,
    Info = 1,
    Warning = 2,
    Error = 3,
    Progress = 4,
    Started = 5,
    Finished = 6,
    Cancelled = 7,
    Output = 8,
    Debug = 9,
    Verbose = 10,
}

[Flags]
public enum LayoutFlags2 : int
{
    None = 0,
}

/// <summary>
/// The numbers rise from Trace to Error, so a threshold test such as level &gt;= Warning keeps
/// Warning and Error. None is 0 and sits below every real level.
/// </summary>
public enum LogLevel2 : int
{
    None = 0,
    Trace = 1,
    Debug = 2,
    Info = 3,
    Notice = 4,
    Warning = 5,
    Error = 6,
}

/// <summary>
/// How TextDocument sets the line-break flags of the lines a TextEdit inserts: all like the edit's
/// start line, or each as in the edit's text.
/// </summary>
public enum LineBreakHandling : int
{
    MatchStartLine = 0,
    KeepTextBreaks = 1,
}

public enum ThemeKind : int
{
    Default = 0,
    Dark = 1,
    Light = 2,
}

public enum BuildState : int
{
    None = 0,
    Building = 1,
    Built = 2,
}

[Flags]
public enum SymbolFlags : int
{
    None = 0,
}

public enum SpinMode : int
{
    None = 0,
    Spin = 1,
}
