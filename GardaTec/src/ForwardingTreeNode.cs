/*
 * Wraps another tree node and passes its label, flags, path, kind, owner and children straight
 * through. Editor-container members are forwarded only when the wrapped node is an
 * IEditorContainer; otherwise they yield null, default or false. The inner node's StateChanged is
 * re-raised with this wrapper as sender, and subclasses can override Owner or alter Mode through
 * AdjustFlags.
 */
using Dravidor.Core.Tools;
using Dravidor.IDE.Framework.ProjectSystem;
using Dravidor.IDE.Interfaces;
using Dravidor.IDE.Interfaces.ProjectSystem;
using DravidorDevTools.Documents;
using System;

class ForwardingTreeNode : ITreeNode, IEditorContainer
{
	public readonly ITreeNode inner;
	public ForwardingTreeNode(ITreeNode node)
	{
		inner = node;
		// Subscribes once, at construction, so listeners on the wrapper see the inner node's state
		// changes.
		IEditorContainer container = node as IEditorContainer;
		if (container != null)
			container.StateChanged += OnInnerStateChanged;
	}

	public event TypedEventHandler<IEditorContainer, MessageEventArgs2> StateChanged;

	public string Label
	{
		get { return inner.Label; }
	}

	public SearchFlags Flags
	{
		get { return inner.Flags; }
	}

	public DocumentPath Path
	{
		get { return inner.Path; }
	}

	public ObjectPair Kind
	{
		get { return inner.Kind; }
	}

	public virtual IFocusAware Owner
	{
		get { return inner.Owner; }
	}

	public IControlHost2 Controls
	{
		get { return (inner as IEditorContainer)?.Controls; }
	}

	public IContextMenu Parent
	{
		get { return (inner as IEditorContainer)?.Parent; }
	}

	public ToggleMode Mode
	{
		get
		{
			IEditorContainer container = inner as IEditorContainer;
			// A non-container inner node gives the default mode, which still goes through
			// AdjustFlags so a subclass can set bits on it.
			ToggleMode ret = container == null ? default(ToggleMode) : container.Mode;
			AdjustFlags(ref ret);
			return ret;
		}
	}

	protected virtual void AdjustFlags(ref ToggleMode ret)
	{
	}

	public ITreeNode[] GetChildren(IProjectTree tree)
	{
		return inner.GetChildren(tree);
	}

	public bool Validate()
	{
		return (inner as IEditorContainer)?.Validate() ?? false;
	}

	/// <summary>
	/// Lets callers tell listeners to re-read Mode, for example after a subclass's AdjustFlags
	/// inputs have changed.
	/// </summary>
	internal void RaiseStateFlagsChanged()
	{
		StateChanged?.Invoke(this, new MessageEventArgs2("StateFlags"));
	}

	void OnInnerStateChanged(IEditorContainer sender, MessageEventArgs2 e)
	{
		StateChanged?.Invoke(this, e);
	}
}
