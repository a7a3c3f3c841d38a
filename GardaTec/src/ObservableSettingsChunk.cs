using System;
using System.Collections.Generic;
using System.Reflection;
using Dravidor.Core.Settings;

/// <summary>
/// The settings of one registered settings class as the global settings window shows them: the
/// public fields and properties of the class's stored object are its settings (int, string and bool
/// values and enums; a member marked NestedSettings is a group of its own). The window changes the
/// object itself; an edit by the user saves it and tells the store's listeners.
/// </summary>
public class ObservableSettingsChunk : IObservableSettingsChunk
{
	readonly Action _OnEdited;

	ObservableSettingsChunk(string registeredPath, ISettingsChunkRoot chunk, Action onEdited)
	{
		RegisteredPath = registeredPath;
		Chunk = chunk;
		_OnEdited = onEdited;
	}

	public string RegisteredPath { get; }

	public ISettingsChunkRoot Chunk { get; }

	public void OnEditedByUser() => _OnEdited();

	/// <param name="store">The PreferenceStore&lt;T&gt; of the settings class.</param>
	public static ObservableSettingsChunk Create(string registeredPath, object store, SettingsChunkSerializationContext context)
	{
		var valueType = store.GetType().GetGenericArguments()[0];
		return (ObservableSettingsChunk)typeof(ObservableSettingsChunk).GetMethod(nameof(CreateFor), BindingFlags.NonPublic | BindingFlags.Static)
			.MakeGenericMethod(valueType).Invoke(null, new[] { registeredPath, store });
	}

	static ObservableSettingsChunk CreateFor<T>(string registeredPath, PreferenceStore<T> store) where T : class, new()
	{
		var root = new Group(typeof(T).Name, store.Value, typeof(T).GetCustomAttribute<ObservableSettingsPageAttribute>());
		return new ObservableSettingsChunk(registeredPath, root, () =>
		{
			store.MarkUnsaved();
			store.TrySaveIfDirty();
			store.NotifyValueChanged();
		});
	}

	/// <summary>A settings object, or a nested one: its members are the settings of the group.</summary>
	class Group : ISettingsChunkRoot, IBoundSettingNode
	{
		readonly object _Value;

		public Group(string name, object value, ObservableSettingsPageAttribute pageAttribute)
		{
			Name = name;
			_Value = value;
			PageAttribute = pageAttribute;
		}

		public string Name { get; }

		public ObservableSettingsPageAttribute PageAttribute { get; }

		/// <summary>Members of other types, read-only members and empty nested groups are not shown.</summary>
		public IEnumerable<IBoundSettingNode> EnumerateItems()
		{
			foreach (var member in _Value.GetType().GetMembers(BindingFlags.Public | BindingFlags.Instance))
			{
				Type type;
				if (member is FieldInfo field && !field.IsInitOnly)
					type = field.FieldType;
				else if (member is PropertyInfo property && property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0)
					type = property.PropertyType;
				else
					continue;

				if (member.IsDefined(typeof(NestedSettingsAttribute)))
				{
					var value = MemberSetting.GetValue(member, _Value);
					if (value != null)
						yield return new Group(member.Name, value, member.GetCustomAttribute<ObservableSettingsPageAttribute>() ?? type.GetCustomAttribute<ObservableSettingsPageAttribute>());
				}
				else if (type == typeof(int))
					yield return new ValueSetting<int>(member, _Value);
				else if (type == typeof(string))
					yield return new ValueSetting<string>(member, _Value);
				else if (type == typeof(bool))
					yield return new ValueSetting<bool>(member, _Value);
				else if ((Nullable.GetUnderlyingType(type) ?? type).IsEnum)
					yield return new EnumSetting(member, _Value, type);
			}
		}
	}

	/// <summary>A setting stored in a member of a settings object.</summary>
	abstract class MemberSetting : IAttributedSettingNode
	{
		readonly MemberInfo _Member;
		readonly object _Owner;

		protected MemberSetting(MemberInfo member, object owner)
		{
			_Member = member;
			_Owner = owner;
		}

		public string Name => _Member.Name;

		public T TryGetAttribute<T>() where T : Attribute => _Member.GetCustomAttribute<T>();

		public static object GetValue(MemberInfo member, object owner) => member is FieldInfo field ? field.GetValue(owner) : ((PropertyInfo)member).GetValue(owner);

		protected object GetValue() => GetValue(_Member, _Owner);

		protected void SetValue(object value)
		{
			if (_Member is FieldInfo field)
				field.SetValue(_Owner, value);
			else
				((PropertyInfo)_Member).SetValue(_Owner, value);
		}
	}

	class ValueSetting<T> : MemberSetting, ISettingNode<T>
	{
		public ValueSetting(MemberInfo member, object owner) : base(member, owner)
		{
		}

		public T Value
		{
			get => (T)GetValue();
			set => SetValue(value);
		}
	}

	class EnumSetting : MemberSetting, IEnumSetting
	{
		readonly bool _Nullable;

		public EnumSetting(MemberInfo member, object owner, Type type) : base(member, owner)
		{
			EnumType = Nullable.GetUnderlyingType(type) ?? type;
			_Nullable = EnumType != type;
		}

		public Type EnumType { get; }

		/// <summary>Null sets the default: no value where the member may be empty, else the enum's zero value.</summary>
		public object Value
		{
			get => GetValue();
			set => SetValue(value ?? (_Nullable ? null : Activator.CreateInstance(EnumType)));
		}
	}
}
