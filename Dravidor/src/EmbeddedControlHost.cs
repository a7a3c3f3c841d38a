/*
 * Hosts the real controls that inline layout elements bring along and tracks them by layout
 * generation. Accepts registers elements whose presenter is an IEditorAttachable. Contains records
 * where a control should go and schedules a single arrange. SetGeneration detaches every entry not
 * laid out in the given generation.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia;
using Dravidor.GUI.Portable.Abstractions;

class EmbeddedControlHost : PortableSimpleControlWithChildren, ILayerHost, ElementLayer, IHitTester
{
	bool m_IsArrangePending;
	Dictionary<Control, ControlEntry> m_EntriesByControl = new Dictionary<Control, ControlEntry>();
	HashSet<IInlineLayoutElement> m_ElementsWithoutControls = new HashSet<IInlineLayoutElement>();

	public EmbeddedControlHost() : base()
	{
	}

	public bool Contains(Control control, Rect bounds)
	{
		// Bounds are stored only for registered controls, but the call still schedules an arrange
		// and returns true.
		if (m_EntriesByControl.TryGetValue(control, out var entry))
			entry.bounds = bounds;

		// The flag folds many bound updates into one InvalidateArrange until ArrangeOverride
		// clears it.
		if (!m_IsArrangePending)
		{
			m_IsArrangePending = true;
			InvalidateArrange();
		}

		return true;
	}

	protected override Avalonia.Size ArrangeOverride(Avalonia.Size finalSize)
	{
		foreach (var v in m_EntriesByControl.Values)
		{
			// Controls that were never given bounds are left unarranged.
			if (v.bounds.HasValue)
				v.control.Arrange(v.bounds.Value);
		}

		m_IsArrangePending = false;
		return finalSize;
	}

	public bool Accepts(IInlineLayoutElement element)
	{
		if (element.Presenter is IEditorAttachable attachable)
		{
			var control = attachable.Control;
			if (control != null)
			{
				m_EntriesByControl[control] = new ControlEntry(element, attachable, control);
				Children.Add(attachable.Control);
			}
			else
				m_ElementsWithoutControls.Add(element);

			return true;
		}

		return false;
	}

	public void SetGeneration(int? generation)
	{
		// Snapshots with ToArray because entries are removed from the dictionary inside the loop.
		foreach (var kv in m_EntriesByControl.ToArray())
		{
			if (kv.Value.element.LastLayoutGeneration != generation)
			{
				Children.Remove(kv.Value.control);
				kv.Value.element.DetachFromElement();
				m_EntriesByControl.Remove(kv.Key);
				kv.Value.presenterPart.OnRemovedFromEditor();
			}
		}

		foreach (var element in m_ElementsWithoutControls.ToArray())
		{
			if (element.LastLayoutGeneration != generation)
			{
				(element.Presenter as IEditorAttachable)?.OnRemovedFromEditor();
				m_ElementsWithoutControls.Remove(element);
			}
		}
	}

	class ControlEntry
	{
		public IInlineLayoutElement element;
		public IEditorAttachable presenterPart;
		public Control control;
		public Rect? bounds;

		public ControlEntry(IInlineLayoutElement element, IEditorAttachable presenterPart, Control control)
		{
			this.element = element;
			this.presenterPart = presenterPart;
			this.control = control;
		}
	}
}
