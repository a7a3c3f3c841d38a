/*
 * Builds an Avalonia context menu from a menu model with one item per entry. Entries with children
 * become submenus. Leaf entries run their click action, and any exception is reported through the
 * host.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Dravidor.GUI.Portable.Menus;

public class ContextMenuFactory
{
	public static ContextMenu CreateContextMenu(MenuModel x, AppHost coordinator)
	{
		ContextMenu ctx = new ContextMenu();
		// A null item list yields an empty menu.
		foreach (var item in x.Items ?? [])
			ctx.Items.Add(new EntryMenuItem(item, coordinator));
		return ctx;
	}

	private class EntryMenuItem : MenuItem
	{
		readonly MenuEntry Item;

		public EntryMenuItem(MenuEntry item, AppHost co)
		{
			Item = item;
			Header = Item.GetCaption();
			ImageIcon p = co.Icons.GetIcon(Item.GetIconURL());
			Icon = p.CreateControl();
			if (Item.GetItems() != null)
			{
				foreach (var f in Item.GetItems())
					Items.Add(new EntryMenuItem(f, co));
			}
			else
				Click += OnEntryClick;
		}

		/// <summary>
		/// Keeps the stock MenuItem theme, which Avalonia would otherwise look up by this
		/// subclass's type.
		/// </summary>
		protected override Type StyleKeyOverride => typeof(MenuItem);

		private void OnEntryClick(object? sender, RoutedEventArgs e)
		{
			try
			{
				Item.DoClick();
			}
			catch (Exception ex)
			{
				AppHost.ReportException(this, ex);
			}
		}
	}
}
