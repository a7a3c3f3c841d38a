/*
 * Declares the option, state and permission enumerations shared across the program. Types marked
 * with the Flags attribute can be combined bitwise, and some of them define combined or repeated
 * values next to their single bits. The remaining enumerations list exclusive states or settings.
 */
using System;

[Flags]
public enum OpenOptions
{
    None = 0,
    Preview = 1,
    Activate = 2,
    ForceNew = 4,
    Silent = 8,
    ReadOnly = 16,
    Focus = 32,
    Reload = 64,
    Hidden = 128,
}

[Flags]
internal enum ScanOptions
{
    None = 0,
    Quick = 1,
    Full = 2,
}

[Flags]
public enum ExtraFlags
{
    /// <summary>
    /// This type has no zero-valued member, so default(ExtraFlags) has no name.
    /// </summary>
    Enabled = 1,
}

[Flags]
public enum Capabilities
{
    None = 0,
    Read = 1,
    Write = 2,
    Execute = 4,
    Delete = 8,
    Admin = 16,
    ReadWriteAll = 36,
}

[Flags]
public enum ByteFlags : byte
{
    None = 0,
    Bit0 = 1,
    Bit0Or1 = 2,
    /// <summary>
    /// LowPair combines Bit0 and Bit0Or1. LowThree and LowNibble follow the same pattern for the
    /// low three and low four bits.
    /// </summary>
    LowPair = 3,
    Bit2 = 4,
    Bit2Or0 = 5,
    Bit2Or1 = 6,
    LowThree = 7,
    /// <summary>
    /// Shares the value 2 with Bit0Or1, so Enum.ToString may show either name. Later aliases repeat
    /// bits 4 to 7 the same way.
    /// </summary>
    Bit1Alias = 2,
    LowNibble = 15,
    /// <summary>
    /// Equal to None, so a zero value can print under either name.
    /// </summary>
    Default = 0,
    Bit4 = 16,
    Bit5 = 32,
    Bit4Alias = 16,
    Bit5Alias = 32,
    Bit6 = 64,
    Bit7 = 128,
    Bit7Alias = 128,
    Bit4Other = 16,
    Bit5Other = 32,
    Bit6Alias = 64,
    AllBits = 255,
}

public enum CheckState
{
    Current = 0,
    Outdated = 1,
    Pending = 2,
}

public enum LayoutMode
{
    Default = 0,
    Alternate = 1,
}

[SerializableEnum]
public enum ToggleSetting
{
    Disabled = 0,
    Enabled = 1,
}

[Flags]
public enum DisplayFlags
{
    None = 0,
    Visible = 1,
    Enabled = 2,
}

public enum ThreadState
{
    Idle = 0,
    Active = 1,
}

[Flags]
internal enum FileItemState
{
    None = 0,
    Active = 1,
    Pending = 2,
    /// <summary>
    /// The value 4 is skipped, so no member uses that bit.
    /// </summary>
    Failed = 8,
    Warned = 16,
    Muted = 32,
}

public enum ExpansionState
{
    Collapsed = 0,
    Expanded = 1,
}

[Flags]
public enum FilePermissions
{
    None = 0,
    Read = 1,
    Write = 2,
    Execute = 4,
    Delete = 8,
    Admin = 16,
}

[Flags]
public enum ModeFlags
{
    None = 0,
    Read = 1,
    Write = 2,
}

public enum Priority
{
    Unset = 0,
    Low = 1,
    Medium = 2,
    High = 3,
}

[Flags]
public enum AccessKind
{
    None = 0,
    Read = 1,
    Write = 2,
    /// <summary>
    /// Equal to Read | Write.
    /// </summary>
    ReadWrite = 3,
}

public enum LoadStage
{
    /// <summary>
    /// Stages are numbered in sequence from Idle to Done.
    /// </summary>
    Idle = 0,
    Parsing = 1,
    Resolving = 2,
    Linking = 3,
    Compiling = 4,
    Loading = 5,
    Done = 6,
}

public enum RunState
{
    Idle = 0,
    Running = 1,
    Stopped = 2,
}

public enum SeverityLevel
{
    Unknown = 0,
    Minor = 1,
    Major = 2,
    Severe = 3,
    Critical = 4,
}

public enum Toggle
{
    Off = 0,
    On = 1,
}

public enum VisibilityMode
{
    Default = 0,
    Hidden = 1,
    Visible = 2,
}

internal enum JobState
{
    None = 0,
    Pending = 1,
    Running = 2,
    Paused = 3,
    Succeeded = 4,
    Failed = 5,
}

public enum DefaultKind
{
    Default = 0,
}

[Flags]
public enum FeatureFlags
{
    None = 0,
    Enabled = 1,
}

public enum DetailLevel
{
    None = 0,
    Minimal = 1,
    Standard = 2,
    Full = 3,
}

public enum DisplayMode
{
    Inline = 0,
    Popup = 1,
    /// <summary>The plain (inline) mode under the names the breakpoint code uses.</summary>
    Default = Inline,
    /// <summary>
    /// Also equal to Inline, so DisplayMode.Normal == DisplayMode.Default.
    /// </summary>
    Normal = Inline,
}

public enum ToggleOption
{
    Disabled = 0,
    Enabled = 1,
}

[SerializableEnum]
public enum ExitReason
{
	None = 0,
}

public enum ContextKind
{
	None = 0,
}
