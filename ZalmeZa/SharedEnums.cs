/*
 * Defines the shared enumerations that components pass between each other. Types marked Flags hold
 * bit sets that are combined with OR and tested with AND, while the rest are plain codes. Several
 * give one value two names, such as None and Default. Enum.ToString may then print either name, so
 * code should compare values, not strings.
 */
using System;

public enum BuildPhase
{
    NotStarted = 0,
    Preparing = 1,
    Building = 2,
    Completed = 3,
    CreateNew = 4,
    Overwrite = 5,
    Append = 6,
    Writing = 7,
}

public enum LogLineKind
{
    Disconnected = 0,
    Connecting = 1,
    Connected = 2,
    Disconnecting = 3,
    Failed = 4,
    Lost = 5,
    Info = 6,
    Normal = 7,
    Warning = 8,
    Error = 9,
    Success = 10,
    CommandLine = 11,
    Outgoing = 12,
    NonParsedRegular = 13,
}

public enum ExportFormat3
{
    Text = 0,
    Csv = 1,
    Xml = 2,
}

[Flags]
public enum ItemOptions
{
    None = 0,
    Persistent = 1,
}

/// <summary>
/// None and Default are both 0, and combined bits add, so Error with Warning is 6.
/// </summary>
[Flags]
public enum LineFlags
{
    None = 0,
    Default = 0,
    Modified = 1,
    Error = 2,
    Warning = 4,
    Low = 8,
    NonCritical = 16,
    NoInteractionNeeded = 32,
}

[Flags]
public enum ActivationFlags
{
    None = 0,
    Focus = 1,
}

/// <summary>
/// Each member except Unknown has the value written in its name, so a cast to int yields that
/// number; the values 5, 6 and 7 have no member.
/// </summary>
public enum SizeClass
{
    Unknown = 0,
    Bytes1 = 1,
    Bytes2 = 2,
    Bytes3 = 3,
    Bytes4 = 4,
    Bytes8 = 8,
    Bytes9 = 9,
}

public enum ModeSetting
{
    Default = 0,
    Enabled = 1,
    Disabled = 2,
}

public enum ProfileKind
{
    Local = 0,
    Remote = 1,
    Accepted = 2,
    Completed = 3,
}

/// <summary>
/// Members are powers of two, so they can be ORed together: Read with Write gives 3. Default, like
/// None, is 0.
/// </summary>
public enum FileBackedCacheFlags
{
    None = 0,
    Read = 1,
    Write = 2,
    Execute = 4,
    Delete = 8,
    DefaultValueForMissingFile = 16,
    NoLockingAfterLoad = 32,
    KeepBackup = 64,
    IgnoreSaveErrors = 128,
    Default = 0,
}

/// <summary>
/// Values start at 1, so default(VisibilityFlags), which is 0, matches no member.
/// </summary>
public enum VisibilityFlags
{
    Visible = 1,
    Collapsed = 2,
    Hidden = 4,
    Pinned = 8,
}

public enum AlternateMode
{
    Primary = 0,
    Alternate = 1,
}

[Flags]
public enum FeatureFlags2
{
    None = 0,
    Enabled = 1,
}

/// <summary>
/// IEvaluator.Evaluate takes these as a combined set; AllowSideEffects with AllowCalls is 3.
/// </summary>
[Flags]
public enum PermissionFlags
{
    None = 0,
    AllowSideEffects = 1,
    AllowCalls = 2,
    Immediate = 4,
    Blocking = 8,
}

public enum GreekStage
{
    Alpha = 0,
    Beta = 1,
    Gamma = 2,
    Delta = 3,
    Epsilon = 4,
    Zeta = 5,
    Eta = 6,
    Theta = 7,
    Iota = 8,
    Kappa = 9,
    Lambda = 10,
    Mu = 11,
    Nu = 12,
    Xi = 13,
    Omicron = 14,
    TracepointListView = 15,
    InitialSelection = 16,
}

public enum LoadStrictness
{
    Off = 0,
    On = 1,
    Lenient = 2,
    Strict = 3,
}

public enum SwitchState
{
    Off = 0,
    On = 1,
    IgnoreCase = 2,
}

public enum DefaultKind
{
    Default = 0,
}

public enum CustomKind
{
    Builtin = 0,
    Custom = 1,
    Undefined = 2,
    Word = 3,
    Forward = 4,
    Backward = 5,
}

/// <summary>
/// Values run from 0 to 17 in declaration order with no gaps.
/// </summary>
internal enum Instruction
{
    Nop = 0,
    Load = 1,
    Store = 2,
    Add = 3,
    Subtract = 4,
    Multiply = 5,
    Divide = 6,
    And = 7,
    Or = 8,
    Xor = 9,
    Not = 10,
    ShiftLeft = 11,
    ShiftRight = 12,
    Compare = 13,
    Jump = 14,
    JumpIfZero = 15,
    Call = 16,
    Return = 17,
}

public enum RunMode
{
    Normal = 0,
    Debug = 1,
    Profile = 2,
    Trace = 3,
}

public enum OnOffState
{
    Off = 0,
    On = 1,
    StackPointerView = 2,
}

[Flags]
public enum BasicFlags
{
    None = 0,
    Primary = 1,
    Secondary = 2,
}

public enum AltKind
{
    None = 0,
    First = 1,
    Second = 2,
    StartRename = 3,
    CancelRename = 4,
    ApplyRename = 5,
}

public enum SeverityLevel
{
    Info = 0,
    Warning = 1,
    Error = 2,
    Fatal = 3,
    Normal = 4,
}

internal enum ModeToggle
{
    Off = 0,
    On = 1,
}

public enum ReviewStage
{
    Unspecified = 0,
    WindowsStyle = 1,
    UnixStyle = 2,
    MacStyle = 3,
}

[Flags]
public enum AccessRights
{
    None = 0,
    Read = 1,
    Write = 2,
    Execute = 4,
    Delete = 8,
    ChangePermissions = 16,
    TextChanged = 32,
    ContentChanged = 64,
    DimensionsModified = 128,
    MultiLineSelectionChanged = 256,
    ScrolledToEnd = 512,
    AutoScroll = 1024,
    Copy = 2048,
    Edit = 4096,
    Save = 8192,
    /// <summary>
    /// 0x3fff is 16383, which is the fourteen bits from Read (1) through Save (8192) together. All
    /// therefore covers every other named member and no further bit.
    /// </summary>
    All = 0x3fff,
}

[Flags]
public enum ViewOptions
{
    None = 0,
    ShowLineNumbers = 1,
    ShowWhitespace = 2,
    WordWrap = 4,
    ShowMinimap = 8,
    HighlightCurrentLine = 16,
    ShowFolding = 32,
    ReadOnly = 64,
    CanPopTypeName = 128,
    StringOrCommentBit = 256,
    ReplaceWholeToken = 512,
    /// <summary>
    /// The editor draws a muted token at half opacity.
    /// </summary>
    Muted = 1024,
    /// <summary>
    /// Default is 0, the same as None, meaning no option is set.
    /// </summary>
    Default = 0,
}

public enum PowerState
{
    Off = 0,
    On = 1,
    MoveNext = 2,
    MovePrev = 3,
}

public enum DisplayKind
{
    Default = 0,
    Compact = 1,
    Detailed = 2,
    // The code editor's line views: the panes of a split view, a wrapped line's sub-lines, a
    // fragment and the minimap.
    LeftPane = 3,
    RightPane = 4,
    SubLine = 5,
    Fragment = 6,
    Minimap = 7,
}

public enum SizeOption
{
    Auto = 0,
    Small = 1,
    Medium = 2,
    Large = 3,
}

public enum InlineMode
{
    None = 0,
    Inline = 1,
}

[Flags]
public enum AccessMask
{
    None = 0,
    Read = 1,
    Write = 2,
    IncludeCarriageReturn = 4,
    IncludeTerminator = 8,
}

/// <summary>
/// NothingChanged shares 0 with Button, so either name may be printed for that value.
/// </summary>
public enum ToggleKind
{
    Button = 0,
    Checkbox = 1,
    // The hex editor tests its typing result as a flag: nothing set, or the bit that moves the
    // caret on to the next cell.
    NothingChanged = 0,
    RequiresNextCharacter = 2,
}

[Flags]
public enum PermissionSet
{
    None = 0,
    Read = 1,
    Write = 2,
    Execute = 4,
}

public enum ExpandMode
{
    None = 0,
    /// <summary>
    /// Default is another name for None; ISessionBase.ToScreenPoint uses None as its default mode.
    /// </summary>
    Default = 0,
    Expand = 1,
    PreferNext = 2,
    PreferPrevious = 3,
}

[Flags]
public enum AccessLevel
{
    None = 0,
    Read = 1,
    Write = 2,
    /// <summary>
    /// Equals Read | Write, so (x &amp; ReadWrite) == ReadWrite checks that both bits are set,
    /// while a nonzero result only shows that one of them is.
    /// </summary>
    ReadWrite = 3,
    Execute = 4,
    Admin = 8,
    Public = 16,
    Protected = 32,
    Private = 64,
    Internal = 128,
    /// <summary>
    /// Default names Public, which is 16. A zero-initialized AccessLevel is still None, not
    /// Default.
    /// </summary>
    Default = Public,
}

public enum PriorityLevel
{
    Low = 0,
    Normal = 1,
    High = 2,
    Critical = 3,
    RequiredFrom = 4,
    In = 5,
    FirstDeclared = 6,
}
