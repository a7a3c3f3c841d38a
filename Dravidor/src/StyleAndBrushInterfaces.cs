/*
 * Declares enum-keyed brush providers, with a mutable variant that sets a key's brush from a
 * color. It also covers index-based brush lookup, application-wide mappings, attribute resolving
 * and combining, presentation-rule lookup and default styling.
 */
using System;
using Avalonia;
using Avalonia.Media;
using Dravidor.GUI.Portable.Controls.RuleBased;

public interface IBrushProvider<T> where T : Enum
{
    IBrush GetBrush(T key);
}

public interface IMutableBrushProvider<T> : IBrushProvider<T> where T : Enum
{
    void SetBrush(T key, Color color);
}

public interface IBrushLookup
{
    IBrush BrushAt(int index);
}

public interface IMappingApplier
{
    void ApplyMappings(Application application);
}

public interface IAttributeResolver<T>
{
    OverlayAttributes GetAttributesForType(T type);
    T CombineValues(T first, T second);
}

public interface IRuleLookup
{
    PresentationRule LookupRule(object item);
}

public interface IStyleable
{
    void ApplyDefaultStyle();
}
