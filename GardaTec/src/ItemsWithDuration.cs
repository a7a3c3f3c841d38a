/*
 * Pairs an array of pages with a total time; both are stored as given and exposed read-only.
 */
using System;

public class ItemsWithDuration
{
	private readonly DebugInfo.Page[] m_Pages;

	private readonly TimeSpan m_TotalTime;

	public DebugInfo.Page[] Items => this.m_Pages;

	public TimeSpan Duration => this.m_TotalTime;

	public ItemsWithDuration(DebugInfo.Page[] pages, TimeSpan totalTime)
	{
		this.m_Pages = pages;
		this.m_TotalTime = totalTime;
	}
}
