/*
 * Hosts a user control tied to a workspace node that exposes a configuration-specific builder to
 * its markup; both values are fixed at construction.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Markup.Xaml;

using Dravidor.Core;
using BuildSupport;
using Dravidor.GUI.Portable.Controls.RuleBased;
using Dravidor.IDE.Framework.Building;

namespace Dravidor.IDE.GUI.Auxiliary
{
    public partial class BuildConfigurationSelector : UserControl, INodeAssociatedControl
    {
        public IConfigurationSpecificBuilder Selector { get; }

        public BuildConfigurationSelector(IConfigurationSpecificBuilder selector, IWorkspaceNode associatedNode)
        {
            // Assigned before InitializeComponent so both properties are already set when the
            // markup loads.
            Selector = selector;
            AssociatedNode = associatedNode;
            InitializeComponent();
        }

        public IWorkspaceNode AssociatedNode { get; }
    }
}
