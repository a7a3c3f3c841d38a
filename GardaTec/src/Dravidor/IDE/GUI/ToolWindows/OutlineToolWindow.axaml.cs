/*
 * Shows the semantic outline of whichever document is active in the workspace. The view builds its
 * model before InitializeComponent, so the model already exists when the XAML loads. The model
 * listens to the workspace's active-document slot and recomputes Outline on every change and once
 * at construction. Dispose detaches that handler and clears the outline.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.IDE.GUI.ExtensionPoints;
using Dravidor.IDE.GUI.ToolWindowFrames;
using Dravidor.IDE.GUI.ToolWindows;
using Dravidor.IDE.Interfaces;
using Dravidor.IDE.Interfaces.GUI;
using Dravidor.IDE.Interfaces.SemanticOutline;
using Dravidor.IDE.Perspectives;
using GardaTec.Explanations;
using GardaTec.SemanticOutline;
using GardaTec.Settings;
using DravidorDevTools.Properties;
using DravidorPortableGUI.Abstractions.Threading;

namespace Dravidor.IDE.GUI.ToolWindows
{
    public partial class OutlineToolWindow : UserControl
    {
        public OutlineToolWindow(MainWindowModel mainWindow)
        {
            // The model is created before InitializeComponent, so it is in place when the XAML
            // loads.
            Model = new ModelImpl(mainWindow, this);
            InitializeComponent();
         }

        public ModelImpl Model { get; }

        public class ModelImpl : ToolWindowModel
        {
            ObjectSlot<DockingItemModel> _ActiveDocumentSlot;
            SemanticOutlineElement _Outline;

            /// <summary>
            /// The text is "Filter" followed by the explanation tooltip that the help provider
            /// gives for the Outline tool window.
            /// </summary>
            public string FilterTip => "Filter" + ((INodeWithHelp)SystematicNode).GetHelpProvider().GetExplanation(CommonToolWindowType.Outline).GetTooltip();

			public ModelImpl(MainWindowModel mainWindow, object attachedView)
				: base(mainWindow, mainWindow.GetToolWindowFrame("Outline"), attachedView, "Outline", ToolWindowIcons.Outline)
			{
				_ActiveDocumentSlot = mainWindow.DockingShellModel.Workspace.ActiveDocument;
				_ActiveDocumentSlot.SelectedObjectChanged += ActiveDocument_SelectedObjectChanged;
				// Fills the outline from the document that is already active, because the event
				// only reports later changes.
				UpdateOutline(_ActiveDocumentSlot.Get());
			}

            public SemanticOutlineElement Outline
            {
                get { return _Outline; }
                // Raises the change notification on every assignment, even when the value is the
                // same.
                set
                {
                    _Outline = value;
                    OnPropertyChanged(nameof(Outline));
                }
            }

			public override bool ShouldKeepForPerspective(PerspectiveModel perspective, bool? strict)
			{
				// Returns true for every perspective and strict value, so this window is always
				// kept.
				return true;
			}

			private void ActiveDocument_SelectedObjectChanged(object sender, EventArgs<DockingItemModel> e)
            {
                UpdateOutline(e.Get());
            }

            void UpdateOutline(DockingItemModel e)
            {
                // A non-editor document, or an editor whose Implementation is not an
                // ICodeOutlineProvider, leaves Outline null.
                if (e is SourceCodeEditorModelBase editor)
                    Outline = (editor.Implementation as ICodeOutlineProvider)?.Outline;
                else 
                    Outline = null;
            }

			public override void Dispose()
			{
				// Detaches from the workspace slot first, so a late selection change cannot reach
				// a disposed model.
				_ActiveDocumentSlot.SelectedObjectChanged -= ActiveDocument_SelectedObjectChanged;
				Outline = null;
				base.Dispose();
			}

		}
    }
}
