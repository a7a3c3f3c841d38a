/*
 * Exposes the semantic outline of the active document for the outline view: ModelImpl follows the
 * IDE's active-document slot and, on each change, sets Outline from the document's project
 * reference, raising a property change each time.
 */
using System.Windows;
using System.Windows.Controls;
using Dravidor.IDE.Interfaces.GUI;
using Dravidor.ObjectSystem;

namespace Dravidor.IDE.GUI.ToolWindows
{
	/// <summary>
	/// Interaction logic for OutlineToolWindow.xaml
	/// </summary>
	public partial class OutlineToolWindow : UserControl
    {
	    public OutlineToolWindow(ToolWindowDescriptor site)
		{
		    Model = new ModelImpl(site, this);
			InitializeComponent();
		}

	    public ModelImpl Model { get; }

        public partial class ModelImpl : ToolWindowPanel
        {
            public string FilterTip => "Filter outline";

	        readonly ISelectionSlot<IActivatable> _ActiveDocumentSlot;
	        SemanticOutline2 _Outline;

	        public ModelImpl(ToolWindowDescriptor site, object controlObject) : base(site, site.GetNode("Outline"), controlObject, "Outline", ToolWindowIcons.Outline)
	        {
		        _ActiveDocumentSlot = site.Ide.core.activeDocument;
		        _ActiveDocumentSlot.AddValueChangedHandler(ActiveDocument_SelectedObjectChanged);
		        // Loads the outline of the document already active at creation.
		        UpdateOutline(_ActiveDocumentSlot.GetCurrentValue());
	        }

            /// <summary>
            /// The setter only stores the value and notifies; it does not subscribe to the
            /// outline's events.
            /// </summary>
            public SemanticOutline2 Outline
            {
                get => _Outline;
                set
                {
                    _Outline = value;
                    OnPropertyChanged("Outline");
                }
            }
		
            /// <summary>
            /// The window is kept in a perspective unless wasVisibleBefore is explicitly false.
            /// </summary>
            public override bool ShouldKeepForPerspective(DockPerspective perspective, bool? wasVisibleBefore) => wasVisibleBefore != false;

	        private void ActiveDocument_SelectedObjectChanged(object sender, ValueChangedEventArgs<IActivatable> activeObject) => UpdateOutline(activeObject.GetNewValue());

	        private void UpdateOutline(IActivatable activeDocument)
            {
	            // An active object that is not a DocumentPresenter, or whose project reference is
	            // not an IContextHost, leaves Outline null.
	            if (activeDocument is DocumentPresenter doc)
		            Outline = (doc.ProjectReference as IContextHost)?.Context3;
	            else
		            Outline = null;
            }

            public override void Dispose()
            {
	            // The handler is removed before Outline is cleared, so no later active-document
	            // change can set it again.
	            _ActiveDocumentSlot.RemoveValueChangedHandler(ActiveDocument_SelectedObjectChanged);
                Outline = null;
                base.Dispose();
            }
        }
    }
}
