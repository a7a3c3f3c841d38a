/*
 * Lays out up to three optional header controls in the editor's top bar, using one star-sized
 * column and two auto-sized columns. Assigning Layout creates the changeset navigation bar when
 * the review state has a session and takes the attached toolbar and stage marker from the state.
 * It then reassigns columns so that the attached toolbar, when present, gets the wide first
 * column. Clear removes every child and resets all three fields.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using GardaTec.Editor;
using Dravidor.GUI.Portable.AdvancedEditor;


/// <summary>
/// Hosts advanced editor content in a canonical way (in the grid in order of decorations).
/// </summary>
public class EditorHeaderGrid : Grid, IEditorBar
{
   private Control AttachedNavigationBar, ChangesetNavigationBar, AttachedStageMarker;
   private readonly ChangeReviewModel _viewModel;
   public EditorHeaderGrid(ChangeReviewModel viewModel)
   {
      // Column 0 takes the remaining width, and columns 1 and 2 size to their content.
      this.ColumnDefinitions.Add(new ColumnDefinition() { Width = new Avalonia.Controls.GridLength(1, Avalonia.Controls.GridUnitType.Star) });
      this.ColumnDefinitions.Add(new ColumnDefinition() { Width = Avalonia.Controls.GridLength.Auto });
      this.ColumnDefinitions.Add(new ColumnDefinition() { Width = Avalonia.Controls.GridLength.Auto });
      this._viewModel = viewModel;
   }

   /// <summary>
   /// Swaps a child element and updates the field; a value that is not a control (of the editor's
   /// UI toolkit, Avalonia) is treated as null.
   /// Returns false when nothing changed.
   /// </summary>
   private bool ReplaceElement(ref Control oldElement, object newElement)
   {
      // This compares the field and the incoming object by reference, so passing the same instance
      // again leaves the children untouched and returns false.
      if(oldElement == newElement)
         return false;
      if(oldElement != null)
         this.Children.Remove(oldElement);
      oldElement = newElement as Control;
      if(oldElement != null)
         this.Children.Add(oldElement);
      return true;
   }

   internal ChangeReviewModel.ReviewState Layout
   {
      set
      {
         // The navigation bar is rebuilt only when its presence disagrees with hasSession, so an
         // existing bar keeps its state across repeated layouts.
         if((this.ChangesetNavigationBar != null) != value.hasSession)
            ReplaceElement(ref this.ChangesetNavigationBar, value.hasSession ? new ChangesetNavigationBar(_viewModel, false) : null);
         ReplaceElement(ref this.AttachedNavigationBar, value.details.ncAttachedToolbar);
         ReplaceElement(ref this.AttachedStageMarker, value.details.ncAttachedStageMarker);

         // Tells the bar whether it shares the row with an attached toolbar.
         if(this.ChangesetNavigationBar is ChangesetNavigationBar bar2)
            bar2.Model.AttachedMode = this.AttachedNavigationBar != null;
         ReorderChildren();
      }
   }

   public Control Control => this;
   public PortableDirection Edge => PortableDirection.Top;
   public int Order => 0;

   private void SetColumnIfPresent(Control element, int column)
   {
      if(element != null)
         SetColumn(element, column);
   }

   private void ReorderChildren()
   {
      // With the toolbar, bar and marker all present, they go to columns 0, 1 and 2. Without the
      // toolbar, the bar moves to 0 and the marker to 1.
      if(this.AttachedNavigationBar != null)
      {
         SetColumnIfPresent(this.AttachedNavigationBar, 0);
         SetColumnIfPresent(this.ChangesetNavigationBar, 1);
         SetColumnIfPresent(this.AttachedStageMarker, 2);
      }
      else
      {
         SetColumnIfPresent(this.ChangesetNavigationBar, 0);
         SetColumnIfPresent(this.AttachedStageMarker, 1);
      }
   }

   public void Clear()
   {
      this.Children.Clear();
      // The fields are reset together with the children. Otherwise a later Layout passing the same
      // instances would match by reference in ReplaceElement and never re-add them.
      AttachedStageMarker = ChangesetNavigationBar = AttachedNavigationBar = null;
   }
}
