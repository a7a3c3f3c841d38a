/*
 * Exposes the foreground and background colors of each enum value as editable settings, backed by
 * an EnumBrushes store whose Entries array is indexed by the enum's integer value. Each enum value
 * gets one node with a Foreground child and a Background child. Reading a child converts the
 * stored brush to a color, and writing a child replaces the brush in the store.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Avalonia.Media;
using Dravidor.Core.Settings;

class EnumSettingsContainer<T1> : BoundSettingContainerBase where T1 : struct, Enum
{
    readonly EnumItemNode[] _Items;
    public readonly EnumBrushes<T1> store;

    public EnumSettingsContainer()
    {
        var e = typeof(T1).GetFields(BindingFlags.Static | BindingFlags.Public);
        store = new EnumBrushes<T1>();
        _Items = new EnumItemNode[store.Entries.Length];
        // Each field's integer value is used directly as an array index, so it must lie between 0
        // and store.Entries.Length minus one or the assignment throws. A repeated value replaces
        // the earlier node. Indices with no enum value stay null and are returned as nulls by
        // EnumerateItems.
        foreach (var f in e)
        {
            int i = Convert.ToInt32(f.GetValue(null));
            _Items[i] = new EnumItemNode(this, i, f.Name);
            store.Entries[i] = new BrushSet.BrushPair(null, null);
        }
    }

    public override IEnumerable<IBoundSettingNode> EnumerateItems()
    {
        return _Items;
    }

    class EnumItemNode : IPresentableNode, IBoundSettingNode
    {
        EnumSettingsContainer<T1> _Parent;
        int _Token;

        ColorSlotNode[] Children;
        public EnumItemNode(EnumSettingsContainer<T1> parent, int colorType, string name)
        {
            _Parent = parent;
            _Token = colorType;
            Children = new[] { new ColorSlotNode(this, true), new ColorSlotNode(this, false) };
            _Name = name;
        }

        readonly string _Name;
        public string Name => _Name;

        public IEnumerable<IBoundSettingNode> EnumerateItems()
        {
            return Children;
        }

        class ColorSlotNode : SettingValueBase<Color>, ISettingValue, IBoundSettingNode
        {
            EnumItemNode _Parent;
            readonly bool _TextColor;
            readonly string _Name;

            public ColorSlotNode(EnumItemNode parent, bool textColor)
            {
                _Parent = parent;
                _TextColor = textColor;
                _Name = textColor ? "Foreground" : "Background";
            }

            public Color Value
            {
                get
                {
                    var v = _Parent._Parent.store.Entries[_Parent._Token];
                    // A brush that is null or is not an ISolidColorBrush reads as the default
                    // color.
                    return ((_TextColor ? v.Foreground : v.Background) as ISolidColorBrush)?.Color ?? default(Color);
                }
                set
                {
                    // Writing the default color stores a null brush. The With call returns an
                    // updated pair, which is written back into the same slot.
                    var b = value == default ? null : new SolidColorBrush(value);
                    if (_TextColor)
                        _Parent._Parent.store.Entries[_Parent._Token] = _Parent._Parent.store.Entries[_Parent._Token].WithForeground(b);
                    else
                        _Parent._Parent.store.Entries[_Parent._Token] = _Parent._Parent.store.Entries[_Parent._Token].WithBackground(b);
                }
            }

            public string Name => _Name;
        }
    }
}
