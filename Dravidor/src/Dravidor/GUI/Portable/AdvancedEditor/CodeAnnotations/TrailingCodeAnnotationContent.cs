/*
 * Shows a trailing code annotation in a user control and passes clicks on to the annotation when
 * it can take them.
 */
using Avalonia;
using Avalonia.Controls;
using Dravidor.GUI.Portable.Controls.RuleBased;
using Dravidor.GUI.Portable.Controls.Basic;
namespace Dravidor.GUI.Portable.AdvancedEditor.CodeAnnotations;
public partial class TrailingCodeAnnotationContent : UserControl, IClickHandler
{
    public TrailingCodeAnnotationContent(TrailingCodeAnnotation model)
    {
        // Set before InitializeComponent, so Model is already available while the markup loads.
        Model = model;
        InitializeComponent();
    }

    public TrailingCodeAnnotation Model { get; }

    public void HandleClickOrThrow()
    {
        // A click on an annotation that is not an IClickableAnnotation does nothing.
        if (Model is IClickableAnnotation ca)
            ca.OnClick();
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        return base.MeasureOverride(availableSize);
    }
}
