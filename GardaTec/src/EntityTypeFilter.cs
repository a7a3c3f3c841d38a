/*
 * Holds a checkable list of entity types and exposes the checked set both as a display summary and
 * as a ';'-joined key string for storage. A single wrapper check notifies the filter itself, while
 * bulk changes update the wrappers silently and then send one summary notification.
 */
using Dravidor.Core.Tools;
using System.Collections.Generic;
using System.Linq;

public class EntityTypeFilter : NotifyPropertyChangedImpl
{
	public EntityTypeFilter(EntityTypeInfo[] entityTypes)
	{
		EntityTypeWrappers = entityTypes.Select(e => new EntityTypeWrapper(e, this)).ToList();
	}
	public List<EntityTypeWrapper> EntityTypeWrappers { get; set; }
	public string SupportedEntityTypeSummary
	{
		get
		{
			var arr = EntityTypeWrappers.Where(w => w.IsChecked).Select(w => w.Name);
			// An empty selection is shown as "(all)".
			if (!arr.Any())
				return "(all)";
			else
				return string.Join(", ", arr.ToArray());
		}
	}

	public string EntityTypeSelection 
	{ 
		get => string.Join(";", EntityTypeWrappers.Where(w => w.IsChecked).Select(w => w.Key).ToArray()); 
		set
		{
			// Keys that match no wrapper are ignored, and a null value unchecks everything. For
			// keys A, B and C, the value "A;C" checks A and C, and the getter returns "A;C" in
			// list order.
			var hashSet = value?.Split(';')?.ToHashSet() ?? new HashSet<string>();
			foreach (var w in EntityTypeWrappers)
			{
				w.SetChecked(hashSet.Contains(w.Key), false);
			}
			NotifySummaryChanged();
		}
	}

	public void NotifySummaryChanged() { OnPropertyChanged(nameof(SupportedEntityTypeSummary)); }
	public void ToggleAll()
	{
		if (!EntityTypeWrappers.Any())
			return;

		// The first wrapper sets the direction: if it is checked, all become unchecked; otherwise
		// all become checked.
		var targetValue = !EntityTypeWrappers.First().IsChecked;
		foreach (var w in EntityTypeWrappers)
			w.SetChecked(targetValue, false);
		NotifySummaryChanged();
	}
	public class EntityTypeWrapper : NotifyPropertyChangedImpl
	{
		private readonly EntityTypeInfo _Data;
		private bool isChecked;

		public EntityTypeWrapper(EntityTypeInfo data, EntityTypeFilter parent)
		{
			_Data = data;
			Owner = parent;
		}
		public string Name => _Data.Name;
		public string Key => _Data.Key;
		public object Icon => _Data.Icon;
	
		public bool IsChecked {
			get => isChecked;
			set => SetChecked(value, true);
		}

		/// <summary>
		/// Does nothing when the value is unchanged. Passing parentPasses as false lets a caller
		/// update many wrappers and notify the summary once.
		/// </summary>
		public void SetChecked(bool value, bool parentPasses)
		{
			if (isChecked != value)
			{
				isChecked = value;
				if (parentPasses)
					Owner.NotifySummaryChanged();
				OnPropertyChanged(nameof(IsChecked));
			}
		}
		public EntityTypeFilter Owner { get; }
	}
}
