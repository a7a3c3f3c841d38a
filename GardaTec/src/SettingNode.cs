/*
 * Groups settings whose values either stay pending until a commit or go straight to storage, and
 * reports the first unsaved change. Each SettingItem adds itself to its owner's item list when
 * constructed; Commit then writes every pending value and clears the dirty flag. ValueSetting
 * returns its pending value while one exists and the stored value otherwise, and it marks the
 * owner changed only on its first pending edit.
 */
using System;
using System.Collections.Generic;
using Dravidor.Core.Settings;
using Dravidor.Core.Trees.Presentable;

public abstract class SettingNode
{
    private bool _IsDirty;

    public bool IsDirty
    {
        get => _IsDirty;
        private set => _IsDirty = value;
    }

    /// <summary>
    /// When true, ValueSetting writes straight to StoredValue and never marks the owner dirty.
    /// </summary>
    public virtual bool AppliesImmediately => false;

    public virtual void Commit()
    {
        foreach (var item in _Items)
            item.CommitPending();
        IsDirty = false;
    }

    public event ChangeEventHandler<SettingNode> Changed;

    internal void MarkChanged()
    {
        // Changed fires once per dirty period, so later edits before Commit raise nothing. Commit
        // clears the flag without raising it.
        if (IsDirty)
            return;
        IsDirty = true;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private readonly List<SettingItem> _Items = new List<SettingItem>();

    protected SettingNode()
    {
    }

    public class NodeBase : TreeNodeBase<NodeBase>
    {
        public NodeBase(string name) : base(name)
        {
        }
    }

    public class CategoryNode : NodeBase, ISettingCategoryNode
    {
        public CategoryNode(string name) : base(name)
        {
        }
    }

    public abstract class SettingItem : NodeBase
    {
        public readonly SettingNode Owner;
        public string HelpText;

        public abstract void CommitPending();

        protected SettingItem(SettingNode owner, string name, string helpText) : base(name)
        {
            Owner = owner;
            // Registering here is what lets the owner's Commit reach every item built with this
            // owner.
            owner._Items.Add(this);
            HelpText = helpText;
        }
    }

    public abstract class ValueSetting<T> : SettingItem, ISettingNode<T>, INotifyValueChanged, IBoundSettingNode, IPresentableSettingNode2, IPresentableTreeNodeWithHighlightBlocks, ICheckableNode, ICopyableNode
    {
        private readonly T _DefaultValue;
        private bool _HasPendingValue;
        private T _PendingValue;

        protected abstract T StoredValue { get; set; }

        public ValueSetting(SettingNode owner, T defaultValue, string name, string helpText) : base(owner, name, helpText)
        {
            _DefaultValue = defaultValue;
        }

        public bool HasPendingValue
        {
            get => _HasPendingValue;
            private set => _HasPendingValue = value;
        }

        protected virtual bool ValuesEqual(T left, T right)
        {
            return EqualityComparer<T>.Default.Equals(left, right);
        }

        public virtual T Value
        {
            get
            {
                if (!HasPendingValue)
                    return StoredValue;
                return _PendingValue;
            }
            set
            {
                // The comparison uses the effective value, so assigning the current pending value
                // again does nothing. Assigning the stored value back still leaves a pending
                // entry.
                if (ValuesEqual(Value, value))
                    return;

                bool appliesImmediately = Owner?.AppliesImmediately ?? false;
                if (appliesImmediately)
                    StoredValue = value;
                else
                    _PendingValue = value;

                OnPropertyChanged("Value");
                OnPropertyChanged("IsBold");

                // HasPendingValue is set only once per pending period, so the owner is told about
                // the first pending edit of this item and none after it.
                if (!appliesImmediately && !HasPendingValue)
                {
                    HasPendingValue = true;
                    Owner?.MarkChanged();
                }
            }
        }

        /// <summary>
        /// A setting is bold when its effective value differs from the default; read-only settings
        /// are never bold.
        /// </summary>
        public bool IsBold => !IsReadOnly && !ValuesEqual(Value, _DefaultValue);

        public virtual bool IsReadOnly => false;

        public override void CommitPending()
        {
            if (HasPendingValue)
            {
                StoredValue = _PendingValue;
                HasPendingValue = false;
            }
        }
    }
}
