/*
 * Reflects an object's fields and properties into editable settings nodes, with special handling
 * for brushes and fonts. Writable IBrush or ISolidColorBrush members become colour settings, and
 * PortableFontSpecifier members are wrapped directly. Every other member goes to the base wrapper.
 * Nested objects are wrapped by this same class, so the special handling applies at every depth.
 */
using System;
using System.Reflection;
using Dravidor.Core.Settings;
using Dravidor.Core.Text;
using Avalonia.Media;
using Dravidor.GUI.Portable.Theming;

public class ThemedSettingsWrapper : ReflectedSettingChunkWrapper, ISettingsWrapper, IPresentableNode, IBoundSettingNode
{
    public ThemedSettingsWrapper(object o, string name = null, StructFieldContext fieldParentContext = default(StructFieldContext), ObservableSettingsPageAttribute attr= null) : base(o, name, fieldParentContext, attr)
    {
    }

    protected override IPresentableNode CreateNestedWrapper(string name, object o, StructFieldContext fieldParentContext = default(StructFieldContext), ObservableSettingsPageAttribute attr = null)
    {
        return new ThemedSettingsWrapper(o, name, fieldParentContext, attr);
    }

    /// <summary>
    /// Readonly fields are dropped before the base wrapper sees them, so no node is produced for
    /// them at all.
    /// </summary>
    protected override IBoundSettingNode TryCreateItem(FieldInfo field)
    {
        if (field.IsInitOnly)
            return null;

        var type = field.FieldType;
        if (type == typeof(IBrush) || type == typeof(ISolidColorBrush))
                return new BrushColorSetting(this, field.Name, () => field.GetValue(this.Object) as IBrush, (newValue) => field.SetValue(this.Object, newValue));
        if (type == typeof(PortableFontSpecifier))
            return new DirectFieldWrapper<PortableFontSpecifier>(this, field);

        return base.TryCreateItem(field);
    }

    /// <summary>
    /// Read-only properties skip the brush and font cases but are still offered to the base
    /// wrapper, unlike readonly fields.
    /// </summary>
    protected override IBoundSettingNode TryCreateItem(PropertyInfo prop)
    {
        if (prop.CanWrite)
        {
            var type = prop.PropertyType;
            if (type == typeof(IBrush) || type == typeof(ISolidColorBrush))
                return new BrushColorSetting(this, prop.Name, () => prop.GetValue(this.Object, null) as IBrush, (newValue) => prop.SetValue(this.Object, newValue, null));
            if (type == typeof(PortableFontSpecifier))
                return new DirectPropertyWrapper<PortableFontSpecifier>(this, prop);
        }
        return base.TryCreateItem(prop);
    }

    /// <summary>
    /// Lets the wrapped object react once an import has written its values. Objects that do not
    /// implement INotifyImportCompleted are left alone.
    /// </summary>
    public void NotifyImportCompleted()
    {
        (Object as INotifyImportCompleted)?.OnImportCompleted();
    }

    /// <summary>
    /// Edits a brush member as a colour through the getter and setter closures supplied by the
    /// owning wrapper.
    /// </summary>
    class BrushColorSetting : SettingValueBase<Color>, ISettingValue, IBoundSettingNode
    {
        ///Lifetime anchor
        [System.Diagnostics.CodeAnalysis.SuppressMessage("CodeQuality", "IDE0052:Remove unread private members", Justification = "<Pending>")]
        ReflectedSettingChunkWrapper _parent;

        private readonly Func<IBrush> _get;
        private readonly Action<IBrush> _set;
        private readonly string _name;
        public BrushColorSetting(ReflectedSettingChunkWrapper parent, string name, Func<IBrush> get, Action<IBrush> set)
        {
            _parent = parent;
            _get = get;
            _set = set;
            _name = name;
        }

        /// <summary>
        /// Reading a non-solid or null brush gives default(Color). Setting any colour replaces the
        /// member with a new SolidColorBrush whose opacity is 1, while the colour keeps its own
        /// alpha.
        /// </summary>
        public Color Value { get => (_get() as ISolidColorBrush)?.Color ?? default(Color); set => _set(new SolidColorBrush(value, 1d)); }
        public string Name => _name;
    }
}
