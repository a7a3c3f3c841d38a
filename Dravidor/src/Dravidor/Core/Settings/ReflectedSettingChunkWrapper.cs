using System;
using System.Collections.Generic;
using System.Reflection;

namespace Dravidor.Core.Settings
{
    /// <summary>
    /// Presents the public fields and properties of an object as settings: values of simple types
    /// become value nodes, other objects become nested groups. Subclasses add node kinds for more
    /// types by overriding TryCreateItem.
    /// </summary>
    public abstract class ReflectedSettingChunkWrapper : BoundSettingContainerBase
    {
        /// <summary>Where a wrapped struct came from, so that edits can be written back into its owner.</summary>
        public struct StructFieldContext
        {
            public object Owner;
            public FieldInfo Field;
        }

        protected ReflectedSettingChunkWrapper(object o, string name, StructFieldContext fieldParentContext, ObservableSettingsPageAttribute attr)
        {
            Object = o;
            _name = name ?? o?.GetType().Name;
        }

        readonly string _name;

        public object Object { get; }
        public override string Name => _name;

        static bool IsSimple(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal);

        protected virtual IPresentableNode CreateNestedWrapper(string name, object o, StructFieldContext fieldParentContext = default, ObservableSettingsPageAttribute attr = null)
            => null;

        protected virtual IBoundSettingNode TryCreateItem(FieldInfo field)
        {
            if (field.IsInitOnly || !IsSimple(field.FieldType))
                return null;
            return (IBoundSettingNode)Activator.CreateInstance(typeof(DirectFieldWrapper<>).MakeGenericType(field.FieldType), this, field);
        }

        protected virtual IBoundSettingNode TryCreateItem(PropertyInfo prop)
        {
            if (!prop.CanWrite || !prop.CanRead || prop.GetIndexParameters().Length > 0 || !IsSimple(prop.PropertyType))
                return null;
            return (IBoundSettingNode)Activator.CreateInstance(typeof(DirectPropertyWrapper<>).MakeGenericType(prop.PropertyType), this, prop);
        }

        public override IEnumerable<IBoundSettingNode> EnumerateItems()
        {
            if (Object == null)
                yield break;
            foreach (var field in Object.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                var item = TryCreateItem(field);
                if (item == null && !field.FieldType.IsPrimitive && field.FieldType != typeof(string))
                {
                    var value = field.GetValue(Object);
                    if (value != null)
                        item = CreateNestedWrapper(field.Name, value, field.FieldType.IsValueType ? new StructFieldContext { Owner = Object, Field = field } : default,
                            field.GetCustomAttribute<ObservableSettingsPageAttribute>()) as IBoundSettingNode;
                }
                if (item != null)
                    yield return item;
            }
            foreach (var prop in Object.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var item = TryCreateItem(prop);
                if (item != null)
                    yield return item;
            }
        }
    }

    /// <summary>A setting stored in a field of the wrapped object.</summary>
    public class DirectFieldWrapper<T> : SettingValueBase<T>, ISettingValue, IBoundSettingNode
    {
        readonly ReflectedSettingChunkWrapper _parent;
        readonly FieldInfo _field;

        public DirectFieldWrapper(ReflectedSettingChunkWrapper parent, FieldInfo field)
        {
            _parent = parent;
            _field = field;
        }

        public string Name => _field.Name;
        public T Value { get => (T)_field.GetValue(_parent.Object); set => _field.SetValue(_parent.Object, value); }
    }

    /// <summary>A setting stored in a property of the wrapped object.</summary>
    public class DirectPropertyWrapper<T> : SettingValueBase<T>, ISettingValue, IBoundSettingNode
    {
        readonly ReflectedSettingChunkWrapper _parent;
        readonly PropertyInfo _property;

        public DirectPropertyWrapper(ReflectedSettingChunkWrapper parent, PropertyInfo property)
        {
            _parent = parent;
            _property = property;
        }

        public string Name => _property.Name;
        public T Value { get => (T)_property.GetValue(_parent.Object); set => _property.SetValue(_parent.Object, value); }
    }

    /// <summary>A settings object registered under a name; Value is the object the settings are read into.</summary>
    public class ObservedValueNode<T> where T : class
    {
        public ObservedValueNode(string name, T value, ReflectedSettingChunkWrapper wrapper)
        {
            Name = name;
            Value = value;
            Wrapper = wrapper;
        }

        public string Name { get; }
        public T Value { get; }
        public ReflectedSettingChunkWrapper Wrapper { get; }
    }
}
