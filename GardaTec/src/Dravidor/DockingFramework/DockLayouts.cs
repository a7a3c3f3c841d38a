/*
 * Defines the XML-serializable tree that saves a dock layout: tab groups, splits, auto-hide hosts
 * and auxiliary windows under one root element. SavedWindowState copies a window's position and
 * size out and back, postponing maximization until the window has loaded. DebugSnapshot renders
 * the tree as indented text through the recursive AppendElement, writing one line per node with
 * side markers such as "<L> " that show which side of a split or auto-hide host each child
 * occupies. DockLayoutExtension carries extra keyed document locations alongside the tree.
 */
using System;
using Dravidor;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Dravidor.DockingFramework;
using System.Windows.Media.TextFormatting;

namespace Dravidor.DockingFramework
{
	//XmlSerializer does not support structures
	public class DockLayout
	{
		/// <summary>
		/// May be null, in which case DebugSnapshot prints "(null)".
		/// </summary>
		public Element RootElement;
		
		/// <summary>
		/// DebugSnapshot covers only RootElement, not these windows or Extension.
		/// </summary>
		public List<AuxiliaryWindow> ExtraWindows = new List<AuxiliaryWindow>();

		public DockLayoutExtension Extension;

		/// <summary>
		/// XmlSerializer needs each derived type listed here to read and write Element fields
		/// holding subclasses.
		/// </summary>
		[System.Xml.Serialization.XmlInclude(typeof(TabGroup))]
		[System.Xml.Serialization.XmlInclude(typeof(Split))]
		[System.Xml.Serialization.XmlInclude(typeof(AutoHideHost))]
		[System.Xml.Serialization.XmlInclude(typeof(AuxiliaryWindow))]
		public abstract class Element
		{
			protected Element() { }
		}

		public class AutoHideHost : Element
		{
			/// <summary>
			/// DebugSnapshot skips any side dock that is null or an empty tab group.
			/// </summary>
			public int TopSize, LeftSize, RightSize, BottomSize;
			public Element TopDock, LeftDock, RightDock, BottomDock;
			public Element MainContents;
			public SavedWindowState WindowState;
		}

		public class AuxiliaryWindow : Element
		{
			public SavedWindowState State;
			public Element Contents;
			public bool IsToolWindow;
		}


		public class Split : Element
		{
			public DockSplitMode Mode;
			public Orientation Orientation;
			public double Size;	//Not stored as GridLength as the grid lengths are supported only for certain class
			public Element FirstContents, SecondContents;
		}

		public class Tab
		{
			public System.Xml.XmlElement Definition;
			public string TabText;
		}

		public class TabGroup : Element
		{
			public override string ToString() => $"({Tabs?.Length ?? 0} tabs)";
			/// <summary>
			/// -1 means no active tab; DebugSnapshot stars the tab whose index matches, so -1 stars
			/// none.
			/// </summary>
			public int ActiveTabIndex = -1;
			public Tab[] Tabs;
			public bool IsGloballyActive = false;	//This panel is annotated as the one that we have to activate when the tool window becomes active
		}

		public class SavedWindowState
		{
			public int Top, Left, Width, Height;
			public bool IsMaximized;

			/// <summary>
			/// Sizes come from ActualWidth and ActualHeight and all values are truncated to ints.
			/// </summary>
			public static SavedWindowState FromWindow(Window window) => new SavedWindowState
			{
				Top = (int)window.Top,
				Left = (int)window.Left,
				Width = (int)window.ActualWidth,
				Height = (int)window.ActualHeight,
				IsMaximized = (window.WindowState == WindowState.Maximized)
			};

			/// <summary>
			/// Position and size are applied only when applyPosition is set and the state is not
			/// maximized; a maximized state leaves the window's bounds untouched.
			/// </summary>
			public void ApplyToWindow(Window window, bool applyPosition)
			{
				Window wnd = window;
				if(applyPosition && !IsMaximized)
				{
					wnd.Top = Top;
					wnd.Left = Left;
					wnd.Width = Width;
					wnd.Height = Height;
				}

				if(IsMaximized)
				{
					//We cannot immediately maximize the window as the layout will be applied before showing -> no work area -> invalid placement
					if (wnd.IsLoaded)
						wnd.Dispatcher.BeginInvoke(new Action(() => wnd.WindowState = WindowState.Maximized));
					else
						wnd.Loaded += DoMaximizeWindow;
				}
			}

			/// <summary>
			/// Unsubscribes itself, so it maximizes the window only on its first load.
			/// </summary>
			void DoMaximizeWindow(object sender, RoutedEventArgs e)
			{
				if (sender is Window wnd)
				{
					wnd.WindowState = WindowState.Maximized;
					wnd.Loaded -= DoMaximizeWindow;
				}
			}
		}
		public string DebugSnapshot
		{
			get
			{
				StringBuilder sb = new StringBuilder();
				AppendElement(sb, RootElement, "");
				return sb.ToString();
			}
		}

		private const string DockingSpacesPlaceholder = "    ";

		/// <summary>
		/// Null, or a tab group with no tabs.
		/// </summary>
		private static bool IsTrivialElement(Element e) => e == null || e is TabGroup tg && (tg.Tabs == null || tg.Tabs.Length == 0);

		/// <summary>
		/// The incoming indent includes the label prefix for this node's first line; later lines
		/// replace it with spaces of the same width so children line up beneath. Example: a
		/// horizontal DockFirst split prints "Left Dock", then children prefixed "  &lt;L&gt; " and
		/// "  &lt; &gt; ".
		/// </summary>
		private static void AppendElement(StringBuilder sb, Element e, string indent)
		{
			if (e == null)
			{
				sb.AppendLine($"{indent}(null)");
				return;
			}

			if(e is TabGroup tabGroup)
			{
				sb.AppendLine($"{indent}Tab group");
				// Tab lines keep the prefix width but drop the marker text.
				indent = new string(' ', indent.Length);
				if (tabGroup.Tabs != null)
				{
					for (int i = 0; i < tabGroup.Tabs.Length; i++)
					{
						var activeItem = (i == tabGroup.ActiveTabIndex) ? "*" : " ";
						sb.AppendLine($"{indent}  {activeItem}{i}: {tabGroup.Tabs[i].TabText}");
					}
				}
			}
			else if (e is Split split)
			{
				string label;
				string dockingSpaces = "< > ";
				// DockNone splits get plain Horizontal or Vertical labels and both children get "<
				// > ".
				bool docked = split.Mode != DockSplitMode.DockNone;
				

				if(docked)
				{
					bool dockFirstMode = split.Mode == DockSplitMode.DockFirst;
					if (split.Orientation == Orientation.Horizontal)
						label = dockFirstMode ? "Left Dock" : "Right Dock";
					else
						label = dockFirstMode ? "Top Dock" : "Bottom Dock";
				}
				else
				{
					label = split.Orientation == Orientation.Horizontal ? "Horizontal Split" : "Vertical Split";
				}
				sb.AppendLine($"{indent}{label}");
				indent = new string(' ', indent.Length) + "  ";

				string dock1Marker, dock2Marker;
				if (split.Orientation == Orientation.Horizontal)
				{
					dock1Marker = "<L> ";
					dock2Marker = "<R> ";
				}
				else
				{
					dock1Marker = "<T> ";
					dock2Marker = "<B> ";
				}

				string m1, m2;
				if (docked)
				{
					// Only the docked child gets its side letter; the other child is marked "< >
					// ".
					m1 = split.Mode == DockSplitMode.DockFirst ? dock1Marker : dockingSpaces;
					m2 = split.Mode == DockSplitMode.DockSecond ? dock2Marker : dockingSpaces;
				}
				else
				{
					m1 = dockingSpaces;
					m2 = dockingSpaces;
				}

				AppendElement(sb, split.FirstContents, indent + m1);
				AppendElement(sb, split.SecondContents, indent + m2);
			}
			else if(e is AutoHideHost ah)
			{
				sb.AppendLine($"{indent}Auto-hide host");
				indent = new string(' ', indent.Length) + "  ";
				if (!IsTrivialElement(ah.TopDock))
					AppendElement(sb, ah.TopDock, indent + "<T> ");

				if (!IsTrivialElement(ah.LeftDock))
					AppendElement(sb, ah.LeftDock, indent + "<L> ");

				if (!IsTrivialElement(ah.RightDock))
					AppendElement(sb, ah.RightDock, indent + "<R> ");

				if (!IsTrivialElement(ah.BottomDock))
					AppendElement(sb, ah.BottomDock, indent + "<B> ");

				// Unlike the side docks, an empty main tab group is still printed.
				if (ah.MainContents != null)
					AppendElement(sb, ah.MainContents, indent + "< > ");
			}
			else if(e is AuxiliaryWindow aux)
			{
				sb.AppendLine($"{indent}[AuxWindow IsToolWindow={aux.IsToolWindow}]");
				AppendElement(sb, aux.Contents, indent + "< > ");
			}
			else
				sb.AppendLine($"{indent}{e}");
		}
	}

	public class DockLayoutExtension
	{
		public SpecialDocumentLocationEntry[] SpecialDocumentLocations;

		/// <summary>
		/// ToString gives "Key: Location".
		/// </summary>
		public struct SpecialDocumentLocationEntry
		{
			public string Key;
			public DockableObjectLocation Location;
			public override string ToString() => $"{Key}: {Location}";
		}
	}
}
