/*
 * Visual layer that takes elements whose presenter is an IConfigurablePresenter and adds its
 * Options visual as a child when one exists. It drops elements not laid out in the current
 * generation.
 */
using System.Collections.Generic;
using Avalonia;

public class PresenterVisualHost : OffsetVisualBase, ILayerHost, ElementLayer
{
	List<VisualEntry> m_Entries = new List<VisualEntry>();

	public PresenterVisualHost()
	{
	}

	bool ILayerHost.Accepts(IInlineLayoutElement element)
	{
		if (element.Presenter is IConfigurablePresenter presenter)
		{
			var visual = presenter.Options;
			m_Entries.Add(new VisualEntry(element, visual));
			// Entries with no visual are still recorded so they are detached later.
			if (visual != null)
				VisualChildren.Add(presenter.Options);
			return true;
		}

		return false;
	}

	public void SetGeneration(int? generation)
	{
		// Walks backwards so that RemoveAt does not shift entries still to be checked.
		for (int i = m_Entries.Count - 1; i >= 0; i--)
		{
			if (m_Entries[i].element.LastLayoutGeneration != generation)
			{
				if (m_Entries[i].visual != null)
					VisualChildren.Remove(m_Entries[i].visual);
				m_Entries[i].element.DetachFromElement();
				m_Entries.RemoveAt(i);
			}
		}
	}

	struct VisualEntry
	{
		public IInlineLayoutElement element;
		public Visual visual;

		public VisualEntry(IInlineLayoutElement element, Visual visual)
		{
			this.element = element;
			this.visual = visual;
		}
	}
}
