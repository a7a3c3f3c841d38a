using System;
using System.Linq;
using System.Windows.Controls;
using Dravidor.Core.Tools;

namespace Dravidor.DockingFramework
{
	/// <summary>
	/// Describe a predicted location of a dockable item. Not that the object may be hidden, in which case DockableObjectLocation will be used when it is shown again.
	/// </summary>
	public class DockableObjectLocation
	{
		/// <summary>
		/// Root names the window the path starts from; a null root still prints, as an empty prefix
		/// before " + ".
		/// </summary>
		public DockableObjectLocation.RootBase Root;
		public DockableObjectLocation.SplitStep[] Path;

		//XmlSerializer needs the default constructor
		public DockableObjectLocation() { }

		/// <summary>
		/// -1 means no tab position is recorded; CompareTabIndexesForApplyingOrder sorts such
		/// locations after the ones that have an index.
		/// </summary>
		public int TabIndex = -1;

		/// <summary>
		/// Path is dereferenced here without a null check, so a location with no path throws when
		/// it is printed.
		/// </summary>
		public override string ToString() => Root?.ToString() + " + " + string.Join(" >> ", this.Path.Select(step => step.ToString()));

		/// <summary>
		/// XmlInclude lets XmlSerializer write and read the derived root type through a RootBase
		/// field.
		/// </summary>
		[System.Xml.Serialization.XmlInclude(typeof(MainWindow))]
		public abstract class RootBase
		{
			protected RootBase() { }
		}

		public class MainWindow : RootBase
		{
			public override string ToString() => "(main window)";
			public MainWindow() { }
		}

		/// <summary>
		/// Every SplitStep subtype has to be listed here, or XmlSerializer fails on it at run time.
		/// </summary>
		[System.Xml.Serialization.XmlInclude(typeof(DockSplit))]
		[System.Xml.Serialization.XmlInclude(typeof(Document))]
		public abstract class SplitStep
		{
			protected SplitStep() { }
		}

		public class DockSplit : SplitStep
		{
			public System.Windows.Controls.Dock Orientation;
			/// <summary>
			/// NaN means no size was given.
			/// </summary>
			public double ProportionOrSize = double.NaN;
			public bool AutoHide;
			//The split can be nested at the same subdepth to preserve links to nested elements (which are stored inside the split element)
			public int SubDepth;

			public override string ToString() => $"Split: {Orientation}" + (SubDepth == 0 ? "" : $"%{SubDepth}") + (AutoHide ? "[auto-hide]" : "");
		}
		public class Document : SplitStep
		{
			public override string ToString() => $"Document";
		}

		/// <summary>
		/// Each side gets its own SubDepth (Right 1, Bottom 2, Left 3, Top 4), so main-window docks
		/// on different sides never share a depth; any other Dock value gets 0.
		/// </summary>
		public static DockableObjectLocation DockedAtMainWindow(System.Windows.Controls.Dock dock) => new DockableObjectLocation
		{
			Root = new MainWindow(),
			Path = new SplitStep[]
			{
				new DockSplit
				{
					Orientation = dock,
					SubDepth = dock == System.Windows.Controls.Dock.Right ? 1 : dock == System.Windows.Controls.Dock.Bottom ? 2 : dock == System.Windows.Controls.Dock.Left ? 3 : dock == System.Windows.Controls.Dock.Top ? 4 : 0,
				}
			}
		};
		public static DockableObjectLocation DocumentInMainWindow() => new DockableObjectLocation
		{
			Root = new MainWindow(),
			Path = new SplitStep[] { new Document() }
		};

		/// <summary>
		/// Builds a new location one split deeper and leaves this instance unchanged; the new step
		/// gets SubDepth 0.
		/// </summary>
		public DockableObjectLocation SubDock(System.Windows.Controls.Dock dock, double proportionOrSize = double.NaN) => new DockableObjectLocation
		{
			Root = this.Root,
			//AppendSlow is OK, as we only execute this when the split layout operation is started, not while sizing
			Path = this.Path.AppendSlow(new DockSplit { Orientation = dock, ProportionOrSize = proportionOrSize })
		};

		/// <summary>
		/// Orders locations so that the ones to apply first come first; it can serve as a
		/// Comparison for sorting.
		/// </summary>
		public static int CompareLocationsForApplyingOrder(DockableObjectLocation left, DockableObjectLocation right)
		{
			// A null location or path counts as length 0, so the loop is skipped and only tab
			// indexes are compared.
			int length1 = left?.Path?.Length ?? 0, length2 = right?.Path?.Length ?? 0;

			int commonPrefix = Math.Min(length1, length2);
			for(int i = 0; i < commonPrefix; i++)
			{
				var step1 = left.Path[i];
				var step2 = right.Path[i];

				// Between two splits, the higher SubDepth sorts first; for example, SubDepth 4
				// (Top) comes before SubDepth 1 (Right).
				if(step1 is DockSplit ds1 && step2 is DockSplit ds2)
				{
					if (ds1.SubDepth != ds2.SubDepth)
						return -ds1.SubDepth.CompareTo(ds2.SubDepth);
					continue;
				}

				// A split sorts after a non-split step at the same depth.
				if (step1 is DockSplit)
					return 1;

				if (step2 is DockSplit)
					return -1;

				// Two non-split steps (for example, both Document) compare equal, and later steps
				// are ignored.
				return 0;
			}

			// Only reached when one path is a prefix of the other; path length itself does not
			// affect the order.
			return CompareTabIndexesForApplyingOrder(left?.TabIndex ?? -1, right?.TabIndex ?? -1);
		}

		/// <summary>
		/// Non-negative indexes sort ascending, for example 0, 1, 2; negative ones sort after them,
		/// in descending order, for example -1 before -2.
		/// </summary>
		public static int CompareTabIndexesForApplyingOrder(int left, int right)
		{
			if (left >= 0 && right >= 0)
				return left.CompareTo(right);
			if (left < 0 && right < 0)
				return right.CompareTo(left);
			if (left < 0)
				return 1;
			return -1;
		}
	}
}
