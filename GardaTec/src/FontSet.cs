/*
 * Groups the control, header and code font specifiers and combines two sets slot by slot: merging
 * lets valid overrides win, and ExceptDefaults turns slots that match the given defaults back into
 * defaults.
 */
using Dravidor.GUI.Portable.Theming;

public struct FontSet
{
    public PortableFontSpecifier Control;
    public PortableFontSpecifier Header;
    public PortableFontSpecifier Code;

    /// <summary>
    /// For example, if only the override's Header is valid, the result keeps this set's Control and
    /// Code and takes the override's Header.
    /// </summary>
    public FontSet MergeWith(FontSet overrides)
    {
        return new FontSet()
        {
            Control = overrides.Control.IsValid ? overrides.Control : Control,
            Header = overrides.Header.IsValid ? overrides.Header : Header,
            Code = overrides.Code.IsValid ? overrides.Code : Code
        };
    }

    public FontSet ExceptDefaults(FontSet defaults)
    {
        return new FontSet()
        {
            Control = Control.DefaultIfMatches(defaults.Control),
            Header = Header.DefaultIfMatches(defaults.Header),
            Code = Code.DefaultIfMatches(defaults.Code)
        };
    }
}
