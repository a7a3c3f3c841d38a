using System;

namespace MelriLor;

/// <summary>
/// Marks a view's constructor as the code that a XAML hot-reload tool runs again when the view's
/// XAML changes. No such tool is part of this build, so the mark changes nothing at run time.
/// (The attribute of the same name in the HotAvalonia packages applies to methods only.)
/// </summary>
[AttributeUsage(AttributeTargets.Constructor)]
public sealed class AvaloniaHotReloadAttribute : Attribute
{
}
