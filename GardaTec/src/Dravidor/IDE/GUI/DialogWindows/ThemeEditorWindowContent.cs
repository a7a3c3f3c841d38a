/*
 * Shows a theme's settings as an editable tree and writes the edits back to the theme on save.
 * VirtualDocumentFactory opens a theme by name, applies it onto settings from CloneDefaultSettings
 * and hands them to ThemeEditorModel. The model builds a folder or typed setting node (color,
 * font, int, bool) for each entry, then creates this control as its view. Edits mark the document
 * unsaved; Save has every node write into the settings tree, then saves and applies the custom
 * theme. The model shares two pieces of state with its nodes: a pending link-building node, which
 * the next selection completes, and an undo snapshot taken on each selection.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using Dravidor.Core.Settings;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Theming;
using Dravidor.Core;
using Dravidor.IDE.GUI;

namespace Dravidor.IDE.GUI.DialogWindows
{
	public partial class ThemeEditorWindowContent : UserControl
	{
		/// <summary>
		/// Only ThemeEditorModel creates this view, passing itself. Controller is assigned before
		/// InitializeComponent, so it is already set when the markup loads.
		/// </summary>
		private ThemeEditorWindowContent(ThemeEditorModel model)
		{
			Controller = model;
			InitializeComponent();
			Background = Application.Current.Resources[CommonThemeKeys.Control.FillBrushKey] as Brush;
		}

		public ThemeEditorModel Controller { get; }
		/// <summary>
		/// While set, mouse moves preview the screen pixel under the pointer and mouse-up writes it
		/// into the selected node.
		/// </summary>
		bool _StealingColor;

		[System.Runtime.InteropServices.DllImport("gdi32.dll")]
		private static extern uint GetPixel(IntPtr hdc, int nXPos, int nYPos);
		[System.Runtime.InteropServices.DllImport("user32.dll")]
		private static extern IntPtr GetDesktopWindow();
		[System.Runtime.InteropServices.DllImport("user32.dll")]
		static extern IntPtr GetWindowDC(IntPtr window);
		[System.Runtime.InteropServices.DllImport("user32.dll")]
		static extern Int32 ReleaseDC(IntPtr window, IntPtr dc);
		/// <summary>
		/// Reads one pixel through the desktop window's DC and releases the DC before building the
		/// color. GetPixel returns a COLORREF laid out as 0x00BBGGRR, so red is the low byte:
		/// 0x00336699 gives R=0x99, G=0x66, B=0x33. Alpha is always 255.
		/// </summary>
		public static System.Windows.Media.Color GetColorAt(int x, int y)
		{
			IntPtr desk = GetDesktopWindow();
			IntPtr dc = GetWindowDC(desk);
			int a = (int)GetPixel(dc, x, y);
			ReleaseDC(desk, dc);
			return System.Windows.Media.Color.FromArgb(255, (byte)((a >> 0) & 0xff), (byte)((a >> 8) & 0xff), (byte)((a >> 16) & 0xff));
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			if (_StealingColor)
			{
				// GetPixel works in screen pixels on the desktop DC, so the control-relative
				// position is converted to screen coordinates first; the cast truncates fractions.
				var p = PointToScreen(e.GetPosition(this));
				var c = GetColorAt((int)p.X, (int)p.Y);
				Controller.PreviewFill = new SolidColorBrush(c);
			}
			base.OnMouseMove(e);
		}
		protected override void OnMouseDown(MouseButtonEventArgs e)
		{
			base.OnMouseDown(e);
		}
		protected override void OnMouseUp(MouseButtonEventArgs e)
		{
			base.OnMouseUp(e);
			if (_StealingColor)
			{
				var p = PointToScreen(e.GetPosition(this));
				var c = GetColorAt((int)p.X, (int)p.Y);
				// The color becomes lowercase "#rrggbb" text, e.g. R=255, G=128, B=0 gives
				// "#ff8000". Assigning TextValue marks the document unsaved, and on setting nodes
				// it also passes the text to the edit service.
				if (Controller.Tree.GetSelectedItem() != null)
					Controller.Tree.GetSelectedItem().TextValue = $"#{c.R:x2}{c.G:x2}{c.B:x2}";
				// Ends picking: clears the flag, removes the preview and releases the mouse
				// capture.
				_StealingColor = false;
				Controller.PreviewFill = null;
				ReleaseMouseCapture();
			}
		}

		protected override void OnMouseLeave(MouseEventArgs e)
		{
			// Leaving the control cancels picking without writing a color.
			_StealingColor = false;
			Controller.PreviewFill = null;
			base.OnMouseLeave(e);
		}

		private void GoToTarget_Click(object sender, RoutedEventArgs e)
		{
			// The clicked element's DataContext is the node; if it is missing, HandleLinkClick
			// receives null and does nothing.
			ErrorReporter2.SafeInvoke(this, () => { Controller.HandleLinkClick((sender as FrameworkElement)?.DataContext as ThemeEditorModel.ThemeNodeBase); });
		}

		private void Undo_Click(object sender, RoutedEventArgs e)
		{
			ErrorReporter2.SafeInvoke(this, () => { Controller.Undo(); });
		}

		public partial class VirtualDocumentFactory : DocumentFactoryBase, IDocumentFactory
		{
			MainController _GUI;

			/// <summary>The factory of the virtual documents that edit a theme; the document's path is the theme's name.</summary>
			public const string ThemeEditorFactoryID = "com.dravidor.codevroom.theme_editor";

			public VirtualDocumentFactory(MainController gui) { _GUI = gui; }
			public string FactoryID => ThemeEditorFactoryID;

			/// <summary>
			/// The path is the theme's name, and an unknown name throws. The core is loaded first
			/// so that LoadedThemes is populated. The editor works on the settings returned by
			/// CloneDefaultSettings, with the theme applied on top.
			/// </summary>
			public IDocument OpenDocument(DocumentHost context, string path)
			{
				_GUI.core.EnsureLoaded();
				var theme = _GUI.themeManager.LoadedThemes.FirstOrDefault(t => t.Name == path) ?? throw new Exception("Unknown theme: " + path);
				var settings = _GUI.Owner.Themes.CloneDefaultSettings();
				theme.ApplyToDocument(settings);
				return new ThemeEditorModel(_GUI, settings, theme);
			}
		}

		public partial class ThemeEditorModel : ToolWindowModelBase, IDocument, IFocusAware, IDisposable
		{
			public ObservableTree<ThemeNodeBase> Tree { get; }

			/// <summary>
			/// Attached to Tree in the constructor, so FilterText narrows the visible nodes.
			/// </summary>
			readonly TreeTextFilter<ThemeNodeBase> _Filter = new TreeTextFilter<ThemeNodeBase>();

			/// <summary>Shows only the settings whose name contains this text.</summary>
			public string FilterText
			{
				get => _Filter.Filter;
				set
				{
					_Filter.Filter = value;
					OnPropertyChanged(nameof(FilterText));
				}
			}

			readonly MainController _GUI;
			readonly ErrorReporter2 _GuiService;
			readonly SettingsTree _ThemeTree;
			readonly LinkResolver _LinkResolver;
			/// <summary>
			/// The setting node waiting for a link target. SettingNodeBase.IsLink sets or clears
			/// it, and SelectionChanged clears it once the link is completed.
			/// </summary>
			ILinkBuildingNode _LinkBuildingNode;
			/// <summary>
			/// Snapshot of the selected node, taken in SelectionChanged: its link target if it is a
			/// link, otherwise its text. Undo restores this.
			/// </summary>
			bool _UndoToLink;
			string _UndoText;
			SolidColorBrush _PreviewFill;

			/// <summary>
			/// Top-level entries are sorted case-insensitively by name; entries that MakeNode
			/// cannot represent are skipped. The view is created last, after the tree is complete.
			/// </summary>
			public ThemeEditorModel(MainController gui, SettingsTree themeTree, ThemeManager.ITheme theme)
			{
				_GUI = gui;
				_GuiService = gui.Owner;
				_ThemeTree = themeTree;
				_LinkResolver = new LinkResolver(themeTree);
				SystematicNode = gui.core.SystematicNode.AddChild("Theme." + theme.Name, null);
				Title = theme.Name + " Theme";
				Tree = new ObservableTree<ThemeNodeBase>(true);
				Tree.AddFilter(_Filter);
				foreach (var c in themeTree.GetRoot().DirectChildren.OfType<VirtualPathElement>().OrderBy(p => p.NameOnly, StringComparer.OrdinalIgnoreCase))
				{
					var node = MakeNode(c);
					if (node != null)
						Tree.Nodes.Add(node);
				}
				Tree.SelectionChanged += SelectionChanged;
				EmbeddedPresenter = new ThemeEditorWindowContent(this);
			}

			public SystematicScope SystematicNode { get; }

			/// <summary>
			/// A setting that is being linked to another one; the next setting selected completes
			/// the link.
			/// </summary>
			public interface ILinkBuildingNode
			{
				bool EndBuildingLink(ThemeNodeBase target);
			}

			/// <summary>
			/// Resolves a link statement (the path of another setting of the theme, as
			/// "GUI Elements/Control/Fill") to the literal value it ends at, following links that
			/// point to further links.
			/// </summary>
			class LinkResolver
			{
				readonly SettingsTree _Tree;

				public LinkResolver(SettingsTree tree)
				{
					_Tree = tree;
				}

				/// <summary>
				/// Follows a chain of links until it reaches a non-link entry, whose statement text
				/// is the literal value. It returns null for a missing entry or a cycle: with A
				/// linking to B and B linking to A, A and B are added to seen, B's statement is A,
				/// seen.Add(A) fails, and the loop ends.
				/// </summary>
				public string ResolveLinkAssignment(string path)
				{
					var seen = new System.Collections.Generic.HashSet<string>();
					while (path != null && seen.Add(path))
					{
						var entry = _Tree.GetRoot().LookupOutermostElementForPath<SettingsTree.SettingEntry>(path, out _);
						if (entry == null)
							return null;
						if (!entry.IsLinkStatement())
							return entry.GetLinkStatement();
						path = entry.GetLinkStatement();
					}
					// A link that leads back to itself has no value.
					return null;
				}
			}

			ThemeNodeBase MakeNode(IVirtualPathElement e)
			{
				if (e is VirtualFolder f)
					return new ThemeFolderNode(f, this);
				else if (e is SettingsTree.SettingEntry s)
					return MakeSettingNode(s);
				else
					return null;
			}

			/// <summary>
			/// The first parse that succeeds picks the node type: color, then font, then int, then
			/// bool. An unparseable value returns null, which hides the setting. An unresolvable
			/// one, such as a broken or cyclic link, throws.
			/// </summary>
			ThemeNodeBase MakeSettingNode(SettingsTree.SettingEntry s)
			{
				var nv = DoGetNodeValue(s) ?? throw new Exception("Failed to get node value");
				if (HighlightKinds.ParseAARRGGBB(nv) is Color c)
					return new ColorSettingNode(s, this, c);
				else if (PortableFontSpecifier.TryParse(nv) is PortableFontSpecifier f)
					return new FontSettingNode(s, this, f);
				else if (int.TryParse(nv, out var i))
					return new IntSettingNode(s, this, i);
				else if (bool.TryParse(nv, out var b))
					return new BoolSettingNode(s, this, b);
				else
					return null;
			}

			/// <summary>
			/// For a non-link entry, the statement text is the value itself.
			/// </summary>
			private string DoGetNodeValue(SettingsTree.SettingEntry a)
			{
				if (a.IsLinkStatement())
					return _LinkResolver.ResolveLinkAssignment(a.GetLinkStatement());
				else
					return a.GetLinkStatement();
			}

			/// <summary>
			/// Raises IsUnsavedChanged only on the change from saved to unsaved, not on every edit.
			/// </summary>
			private void MarkUnsaved()
			{
				if (IsUnsaved)
					return;
				IsUnsaved = true;
				IsUnsavedChanged?.Invoke(this, EventArgs.Empty);
			}

			/// <summary>
			/// Depth-first, with each parent applied before its children.
			/// </summary>
			void ApplyRecursively(ChildCollection<ThemeNodeBase> children)
			{
				foreach (var c in children)
				{
					c.Apply();
					ApplyRecursively(c.GetChildren());
				}
			}

			public SolidColorBrush PreviewFill
			{
				get => _PreviewFill;
				set { _PreviewFill = value; OnPropertyChanged(nameof(PreviewFill)); }
			}

			public bool IsUnsaved { get; private set; }
			public string Title { get; }
			public object EmbeddedPresenter { get; }
			public event ChangeEventHandler<IDocument> IsUnsavedChanged;
			/// <summary>
			/// The filter is cleared first so that the target cannot be hidden. The path is then
			/// located with its ancestors expanded.
			/// </summary>
			public void HandleLinkClick(ThemeNodeBase a)
			{
				var lt = a?.LinkTargetText;
				if (lt == null)
					return;

				FilterText = null;
				var linkTarget = LocateNode(lt, true);
				if (linkTarget == null)
					return;
				// The view scrolls to the selected node.
				Tree.Select(linkTarget);
			}

			/// <summary>
			/// With <paramref name="expandPath"/>, the nodes above the one found are expanded, so
			/// that the tree shows it.
			/// </summary>
			private ThemeNodeBase LocateNode(string a, bool expandPath = false)
			{
				var parts = a.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
				var currentRoot = Tree.Nodes;
				ThemeNodeBase result = null;

				foreach (var part in parts)
				{
					if (expandPath && result != null)
						result.SetIsExpandedFromGUIThread(true, ExpandSource.Programmatic);
					result = currentRoot.FirstOrDefault(r => r.SettingName == part);
					if (result == null)
						break;
					currentRoot = result.GetChildren();
				}

				return result;
			}

			/// <summary>
			/// Saves _ThemeTree as it stands, without having the nodes write into it first, and
			/// leaves IsUnsaved unchanged.
			/// </summary>
			public void QuickApply()
			{
				_GUI.themeManager.SaveCustomTheme(_ThemeTree);
				_GUI.themeManager.ApplyTheme(null);
			}

			/// <summary>
			/// Nodes must write their values into _ThemeTree before it is saved and applied; the
			/// unsaved flag is cleared only after that.
			/// </summary>
			public void Save()
			{
				if (!IsUnsaved)
					return;
				ApplyRecursively(Tree.Nodes);
				_GUI.themeManager.SaveCustomTheme(_ThemeTree);
				_GUI.themeManager.ApplyTheme(null);
				IsUnsaved = false;
				IsUnsavedChanged?.Invoke(this, EventArgs.Empty);
			}

			public void OnFocusStateChanged(FocusState state)
			{
			}
			public string UndoText
			{
				get => _UndoText;
				private set { _UndoText = value; OnPropertyChanged(nameof(UndoText)); }
			}

			/// <summary>
			/// Restores the selected node to the snapshot taken when it was selected, and marks the
			/// document unsaved whenever a snapshot exists.
			/// </summary>
			internal void Undo()
			{
				if (UndoText != null)
				{
					Tree.GetSelectedItem()?.Undo(UndoText, _UndoToLink);
					MarkUnsaved();
				}
			}

			/// <summary>
			/// The pending link builder is offered the new selection first; if it accepts, the link
			/// is complete and the pending node is cleared. Then the undo snapshot is taken of the
			/// newly selected node. A null selection keeps the old snapshot.
			/// </summary>
			private void SelectionChanged(object sender, SelectionChangedArgs<ThemeNodeBase, ISelectionContext> e)
			{
				if (_LinkBuildingNode?.EndBuildingLink(Tree.GetSelectedItem()) == true)
					_LinkBuildingNode = null;

				if (Tree.GetSelectedItem() is ThemeNodeBase b)
				{
					_UndoToLink = b.IsLink;
					UndoText = b.IsLink ? b.LinkTargetText : Tree.GetSelectedItem().TextValue;
				}
			}
			public partial class ThemeNodeBase : TreeNodeBase<ThemeNodeBase>, ILinkInfo
			{
				protected readonly ThemeEditorModel _Controller;
				string _TextValue;
				protected bool _IsLink;

				public string SettingName { get; }
				/// <summary>
				/// Base defaults for nodes without links, such as folders. Setting nodes override
				/// these.
				/// </summary>
				public virtual double LinkOpacity => 0;
				public virtual bool IsBuildingLink { get; protected set; }
				public virtual string LinkTargetText => null;
				public virtual bool IsLink { get => _IsLink; set { _IsLink = value; OnPropertyChanged(nameof(IsLink)); } }

				public ThemeNodeBase(string name, ThemeEditorModel controller) : base(name)
				{
					_Controller = controller;
					SettingName = name;
				}

				/// <summary>
				/// Every assignment marks the document unsaved, even if the value is the same.
				/// </summary>
				public virtual string TextValue
				{
					get => _TextValue;
					set
					{
						_TextValue = value;
						OnPropertyChanged(nameof(TextValue));
						_Controller.MarkUnsaved();
					}
				}

				public virtual bool CanEdit => true;
				public virtual void Apply() { }
				public virtual void Undo(string target, bool isLink) { }
			}
			/// <summary>
			/// Children are built recursively through MakeNode, with the same sorting and skipping
			/// rules as the top level.
			/// </summary>
			public class ThemeFolderNode : ThemeNodeBase, ISettingGroupNode
			{
				public ThemeFolderNode(VirtualFolder f, ThemeEditorModel controller) : base(f.NameOnly, controller)
				{
					foreach (var c in f.DirectChildren.OfType<VirtualPathElement>().OrderBy(i => i.NameOnly, StringComparer.OrdinalIgnoreCase))
						if (controller.MakeNode(c) is ThemeNodeBase n)
							GetChildren().Add(n);
				}
			}
			public abstract partial class SettingNodeBase<T1> : ThemeNodeBase, ISettingNode<T1>, INotifyValueChanged, IBoundSettingNode, ILinkBuildingNode where T1 : struct
			{
				/// <summary>
				/// _Setting is the entry that Apply writes to. Value returns _NewValue once it is
				/// set, otherwise _InitialValue. Apply writes a value only if _NewValue or a link
				/// target exists.
				/// </summary>
				readonly SettingsTree.SettingEntry _Setting;
				readonly T1 _InitialValue;
				T1? _NewValue;
				string _LinkTargetText;

				/// <summary>
				/// A link entry keeps its target path and leaves TextValue null. A non-link entry
				/// stores its text through the base setter, so the edit service is not called while
				/// the node is being built.
				/// </summary>
				protected SettingNodeBase(SettingsTree.SettingEntry setting, ThemeEditorModel controller, T1 initialValue) : base(setting.NameOnly, controller)
				{
					_Setting = setting;
					_InitialValue = initialValue;
					_IsLink = setting.IsLinkStatement();
					if (setting.IsLinkStatement())
						_LinkTargetText = setting.GetLinkStatement();
					else
						base.TextValue = setting.GetLinkStatement().ToString();
				}


				/// <summary>
				/// For a link, the target is located by path without expanding the tree and
				/// relinked. If the path is not found, EndBuildingLink(null) returns false and
				/// nothing changes. Otherwise the link is dropped and the text is set through the
				/// edit service.
				/// </summary>
				public override void Undo(string target, bool isLink)
				{
					if (isLink)
					{
						var resolved = _Controller.LocateNode(target);
						EndBuildingLink(resolved);
					}
					else
					{
						IsLink = false;
						TextValue = target;
					}
				}

				/// <summary>
				/// Turning the link on clears the current target and registers this node as the
				/// pending builder, which the next selection completes. Turning it off unregisters
				/// the node if it was pending.
				/// </summary>
				public override bool IsLink
				{
					get => base.IsLink;
					set
					{
						base.IsLink = value;
						_LinkTargetText = null;
						OnPropertyChanged(nameof(LinkTargetText));
						if (value)
						{
							_Controller._LinkBuildingNode = this;
							IsBuildingLink = true;
							OnPropertyChanged(nameof(IsBuildingLink));
						}
						else
						{
							if (_Controller._LinkBuildingNode == this)
								_Controller._LinkBuildingNode = null;
							IsBuildingLink = false;
							OnPropertyChanged(nameof(IsBuildingLink));
						}
					}
				}

				public override double LinkOpacity => IsBuildingLink ? 1.0 : 0.5;
				public override string LinkTargetText => _LinkTargetText;

				public override bool CanEdit => !IsBuildingLink;
				/// <summary>
				/// Rejects itself and nodes of another value type, so a Color node cannot link to
				/// an int node. On success it stores the target's '/' path, copies the target's
				/// current value and sets _IsLink directly; going through the IsLink setter would
				/// clear the target and start building again. Returning true lets SelectionChanged
				/// clear the pending node.
				/// </summary>
				public bool EndBuildingLink(ThemeNodeBase target)
				{
					if (target == this)
						return false;
					if (target is SettingNodeBase<T1> s)
					{
						_LinkTargetText = SettingsPathHelper.GetPath(s._Setting, '/');
						Value = s.Value;
						OnValueChanged(Value);
						OnPropertyChanged(nameof(LinkOpacity));
						OnPropertyChanged(nameof(IsBuildingLink));
						OnPropertyChanged(nameof(LinkTargetText));
						_IsLink = true;
						IsBuildingLink = false;
						OnPropertyChanged(nameof(IsBuildingLink));
						OnPropertyChanged(nameof(IsLink));
						_Controller.MarkUnsaved();
						return true;
					}
					else
						return false;
				}

				public T1 Value
				{
					get => (_NewValue == null) ? _InitialValue : _NewValue.Value;
					set { _NewValue = value; OnValueChanged(value); }
				}

				protected virtual void OnValueChanged(T1 newValue)
				{
					OnPropertyChanged(nameof(Value));
				}

				/// <summary>
				/// Stores the text, then hands it to the setting edit service for this node.
				/// </summary>
				public override string TextValue
				{
					get => base.TextValue;
					set
					{
						base.TextValue = value;
						_Controller._GuiService.Themes.GetSettingEditService().TrySetNodeValue(this, value);
					}
				}

				/// <summary>
				/// A link target takes precedence over a value. A value is written as the string
				/// that NodeValueToString produces, and a null result throws. A node with neither
				/// leaves its setting untouched.
				/// </summary>
				public override void Apply()
				{
					if (_LinkTargetText != null)
					{
						_Setting.SetIsLinkStatement(true);
						_Setting.SetLinkStatement(_LinkTargetText);
					}
					else if (_NewValue != null)
					{
						_Setting.SetLinkStatement(_Controller._GuiService.Themes.GetSettingEditService().NodeValueToString(this) ?? throw new Exception("Invalid value for " + _Setting.NameOnly));
						_Setting.SetIsLinkStatement(false);
					}
				}
			}

			class ColorSettingNode : SettingNodeBase<Color>, IColorSettingNode
			{
				public ColorSettingNode(SettingsTree.SettingEntry b, ThemeEditorModel controller, Color initialValue) : base(b, controller, initialValue)
				{
					Brush = new SolidColorBrush(initialValue);
				}

				/// <summary>
				/// The brush is rebuilt on each value change so that bound swatches update.
				/// </summary>
				protected override void OnValueChanged(Color newValue)
				{
					Brush = new SolidColorBrush(newValue);
					OnPropertyChanged(nameof(Brush));
				}

				public Brush Brush { get; private set; }
			}

			class FontSettingNode : SettingNodeBase<PortableFontSpecifier>, IFontSettingNode
			{
				public FontSettingNode(SettingsTree.SettingEntry b, ThemeEditorModel controller, PortableFontSpecifier initialValue) : base(b, controller, initialValue)
				{
					// Runs the change notification once for the initial font.
					OnValueChanged(initialValue);
				}
			}

			class IntSettingNode : SettingNodeBase<int>, IIntSettingNode
			{
				public IntSettingNode(SettingsTree.SettingEntry b, ThemeEditorModel controller, int initialValue) : base(b, controller, initialValue)
				{
				}
			}

			class BoolSettingNode : SettingNodeBase<bool>, IBoolSettingNode
			{
				public BoolSettingNode(SettingsTree.SettingEntry b, ThemeEditorModel controller, bool initialValue) : base(b, controller, initialValue)
				{
				}
			}
		}
	}
}
