using System.Linq;
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Dravidor.GUI.Portable.Abstractions;

namespace GardaTec.Terminal
{
  /// <summary>
  /// Current directory label
  /// </summary>
  public class CurrentDirectoryLabel : Dravidor.GUI.Portable.Abstractions.PortableSimpleControl
  {
    /// <summary>
    /// Necessary elements of style text. In additionto the current style, some 
    /// pieces of text may need a hyperlink style.
    /// </summary>
    public class Chunk
    {
      /// <summary> The formatted text of this chunk </summary>
      public readonly FormattedText Text;
      /// <summary> Pixel position within the control this text is in </summary>
      public int X;
      /// <summary> The pixed width of the text, in the current FormattedText context </summary>
      public readonly int Width;
      /// <summary> The path this text should redirect to when clicked </summary>
      public string Target { get; internal set; }

      /// <summary> The type of text this represents </summary>
      public readonly Type ChunkType;

      /// <summary> The characters of this chunk </summary>
      public readonly string Content;

      public Chunk(FormattedText text, int x, int width, Type type, string content)
      {
        this.Text = text;
        this.Content = content;
        this.X = x;
        this.Width = width;
        this.ChunkType = type;
      }

      public override string ToString() => Content;

      /// <summary>
      /// does the text cover this pixel position
      /// </summary>
      public bool ContainsX(int x)
      {
        return x >= X && x < X + Width;
      }

      /// <summary>
      /// the type of text this represents
      /// </summary>
      public enum Type { Primary, Separator, Suffix };
    }

    List<Chunk> _Chunks = new List<Chunk>();
    Chunk _MatchingChunk;
    /// <summary> The current working directory for this terminal </summary>
    public string Directory
    {
      get => GetValue(DirectoryProperty);
      set => SetValue(DirectoryProperty, value);
    }
    /// <summary> The text shown after the directory </summary>
    public string Suffix
    {
      get => GetValue(SuffixProperty);
      set => SetValue(SuffixProperty, value);
    }
    /// <summary> The control whose size will constrain the width of this text widget, leaving
    ///           enough space for the other controls (such as the toolstrips, and the terminal iself) to be visible </summary>
    public Control MaxWidthAnchor
    {
      get => GetValue(MaxWidthAnchorProperty);
      set => SetValue(MaxWidthAnchorProperty, value);
    }
    /// <summary> The fraction of the window size that this widget will consider to be 100% </summary>
    public double MaxWidthFraction { get; set; } = 0.5;
    /// <summary> The text color for this widget </summary>
    public IBrush Foreground
    {
      get => GetValue(ForegroundProperty);
      set => SetValue(ForegroundProperty, value);
    }

    /// <summary> dependency property for Directory </summary>
    public static readonly StyledProperty<string> DirectoryProperty = AvaloniaProperty.Register<CurrentDirectoryLabel, string>("Directory");
    /// <summary> dependency property for Suffix </summary>
    public static readonly StyledProperty<string> SuffixProperty = AvaloniaProperty.Register<CurrentDirectoryLabel, string>("Suffix");
    /// <summary> dependency property for MaxWidthAnchor </summary>
    public static readonly StyledProperty<Control> MaxWidthAnchorProperty = AvaloniaProperty.Register<CurrentDirectoryLabel, Control>("MaxWidthAnchor");
    /// <summary> dependency property for Foreground </summary>
    public static readonly StyledProperty<IBrush> ForegroundProperty = AvaloniaProperty.Register<CurrentDirectoryLabel, IBrush>("Foreground");

    static CurrentDirectoryLabel()
    {
      // Directory and Suffix change the text (its size and its drawing); the anchor changes the
      // width the text may take.
      AffectsMeasure<CurrentDirectoryLabel>(DirectoryProperty, SuffixProperty, MaxWidthAnchorProperty, FontFamilyProperty, FontSizeProperty, FontStyleProperty, FontWeightProperty, FontStretchProperty);
      AffectsRender<CurrentDirectoryLabel>(DirectoryProperty, SuffixProperty, ForegroundProperty);
    }
    /// <summary> Event for when a hyperlink is activated </summary>
    public event TypedEventHandler<CurrentDirectoryLabel, ChunkClickedEventArgs> ChunkClicked;

    /// <summary>
    /// To measure the text object, this attempts to generate the text and then measure the 
    /// resulting dimensions
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
      // Chunks are rebuilt on each measure as alternating runs of separator and non-separator
      // characters.
      _Chunks.Clear();

      var ActualDirectory = this.Directory ?? "";

      int x = 0;
      int i = 0;
      var tf = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);

      double h = 0;
      while (i < ActualDirectory.Length)
      {
        bool isSeparator = IsSeparator(ActualDirectory, i);
        int j = i + 1;
        // Extends j over characters of the same kind. For example, "C:\a\b" yields "C:", "\", "a",
        // "\", "b".
        for (; j < ActualDirectory.Length && IsSeparator(ActualDirectory, j) == isSeparator; j++)
          ;

        FormattedText FT = new FormattedText(ActualDirectory.Substring(i, j - i),
                                             System.Globalization.CultureInfo.CurrentCulture,
                                             FlowDirection.LeftToRight,
                                             tf,
                                             FontSize,
                                             Foreground);

        int w = (int)Math.Ceiling(FT.Width);
        var t = isSeparator ? Chunk.Type.Separator : Chunk.Type.Primary;
        string target = null;
        if (!isSeparator)
          target = ActualDirectory.Substring(0, j);

        _Chunks.Add(new Chunk(FT, x, w, t, ActualDirectory.Substring(i, j - i)) { Target = target });
        x += w;
        i = j;
        h = Math.Max(h, FT.Height);
      }

      if (!String.IsNullOrEmpty(Suffix))
      {
        FormattedText FT = new FormattedText(Suffix,
                                 System.Globalization.CultureInfo.CurrentCulture,
                                 FlowDirection.LeftToRight,
                                 tf, FontSize, Foreground);

        int w = (int)Math.Ceiling(FT.Width);
        // A suffix ending in a space is widened by half the font size.
        if (Suffix.EndsWith(" "))
          w += (int)FontSize / 2;

        _Chunks.Add(new Chunk(FT, x, w, Chunk.Type.Suffix, Suffix));
        x += w;
        h = Math.Max(h, FT.Height);
      }

      //The name of the last directory should not be hyperlinked, as it will have no effect.
      foreach (var chunk in _Chunks.ToArray().Reverse())
        if (chunk.Target != null)
        {
          chunk.Target = null;
          break;
        }

      // A missing anchor, or one with zero width, disables truncation.
      double maxWidth = (MaxWidthAnchor?.Bounds.Width ?? 0) * MaxWidthFraction;
      if (maxWidth > 0 && x > maxWidth)
        TruncateChunks(maxWidth, ref x);
      return new Size(x, h);
    }

    /// <summary>
    /// Replaces middle chunks with "...", keeping at least the first component with its separator
    /// and the last separator with the final name. The kept parts then grow while they fit.
    /// </summary>
    private void TruncateChunks(double maxWidth, ref int x)
    {
      if (_Chunks.Count <= 2)
        return;
      int i = 0;
      for (; i < _Chunks.Count && _Chunks[i].ChunkType != Chunk.Type.Separator; i++)
        ;
      if (i < _Chunks.Count)
        i++;
      int j = _Chunks.Count - 1;
      for (; j >= 0 && _Chunks[j].ChunkType != Chunk.Type.Separator; j--)
        ;
      // Fewer than two separators leaves nothing to elide.
      if (i >= j)
        return;
      double w = 0;
      for (int k = 0; k < i; k++)
        w += _Chunks[k].Width;
      for (int k = j; k < _Chunks.Count; k++)
        w += _Chunks[k].Width;
      var tf = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);
      var tx = new FormattedText("...", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, tf, FontSize, Foreground);
      int xw = (int)Math.Ceiling(tx.Width);
      w += xw;
      // If even the shortest form is too wide, the chunks are left untouched.
      if (w > maxWidth)
        return;

      double remaining = maxWidth - w;

      // Extends the head and then the tail by one component at a time, until neither fits the
      // remaining width.
      while (j > i)
      {
        if (ScanForwardsUntilSeparator(ref i, j, ref remaining))
          continue;
        if (ScanBackwardsUntilSeparator(ref j, i, ref remaining))
          continue;
        break;
      }


      var chx = new Chunk(tx, 0, xw, Chunk.Type.Primary, "...");
      // Chunks i through j-1 become a single "..." chunk, so every X position is recomputed
      // afterwards.
      _Chunks.RemoveRange(i, j - i);
      _Chunks.Insert(i, chx);
      x = 0;
      for (int k = 0; k < _Chunks.Count; k++)
      {
        _Chunks[k].X = x;
        x += _Chunks[k].Width;
      }

    }

    /// <summary>
    /// Moves e back to an earlier separator when the width of the chunks from there up to e fits in
    /// remaining.
    /// </summary>
    private bool ScanBackwardsUntilSeparator(ref int e, int j, ref double remaining)
    {
      double w = 0;
      for (int k = e - 1; k > j; k--)
      {
        w += _Chunks[k].Width;
        if (_Chunks[k].ChunkType == Chunk.Type.Separator)
          if (w < remaining)
          {
            remaining -= w;
            e = k;
            return true;
          }
      }
      return false;
    }

    /// <summary>
    /// Moves i to just before a later separator. The check on k != i + 1 skips the separator
    /// directly after i.
    /// </summary>
    private bool ScanForwardsUntilSeparator(ref int i, int e, ref double remaining)
    {
      double w = 0;
      for (int k = i + 1; k < e; k++)
      {
        if ((_Chunks[k].ChunkType == Chunk.Type.Separator) && (k != (i + 1)))
          if (w < remaining)
          {
            remaining -= w;
            i = k - 1;
            return true;
          }


        w += _Chunks[k].Width;
      }

      return false;
    }

    private static bool IsSeparator(string s, int i)
    {
      return s[i] == '/' || s[i] == '\\';
    }

    /// <summary>
    /// Renders the text, and if there is a hyperlink-style section where the mouse is positioned, draw an underscore
    /// </summary>
    protected override void OnRender(DrawingContext drawingContext)
    {
      base.OnRender(drawingContext);
      // The transparent fill makes the whole bounds hit-testable, so mouse moves over gaps are
      // still received.
      drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(new Point(0, 0), Bounds.Size));
      foreach (var chunk in _Chunks)
      {
        if (chunk == _MatchingChunk)
        {
          // The half-pixel offset keeps the 1-pixel underline sharp.
          double y = (int)Bounds.Height + 0.5;
          drawingContext.DrawLine(new Pen(Foreground, 1), new Point(chunk.X, y), new Point(chunk.X + chunk.Width, y));
        }
        drawingContext.DrawText(chunk.Text, new Point(chunk.X, 0));
      }
    }

    /// <summary>
    /// transmit click to the outside world if the click occurs when there's an active hyperlink
    /// </summary>
    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
      base.OnMouseDown(e);
      if (_MatchingChunk != null)
        ChunkClicked?.Invoke(this, new ChunkClickedEventArgs(_MatchingChunk.Target));
    }

    /// <summary>
    /// Pass-through arrange
    /// </summary>
    protected override Size ArrangeOverride(Size arrangeBounds)
    {
      return base.ArrangeOverride(arrangeBounds);
    }

    /// <summary>
    /// if the max-width anchor changes, the size of the text may need to be recalculated
    /// </summary>
    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs e)
    {
      base.OnPropertyChanged(e);
      if (e.Property == MaxWidthAnchorProperty)
      {
        // Detaches from the old anchor so its resizes no longer trigger a re-measure.
        if (e.OldValue is Control c1)
          c1.SizeChanged -= Ctl_SizeChanged;
        if (e.NewValue is Control c2)
          c2.SizeChanged += Ctl_SizeChanged;
      }
    }

    /// <summary>
    /// if the max-width anchor changes, the size of the text may need to be recalculated
    /// </summary>
    void Ctl_SizeChanged(object sender, SizeChangedEventArgs e)
    {
      InvalidateMeasure();
    }
    /// <summary>
    /// If the mouse moves within the widget it may either need to turn on or off a hyperlink region
    /// if so this implemenation will redraw 
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
      base.OnMouseMove(e);
      int x = (int)e.GetPosition(this).X;
      if (_Chunks != null)
      {
        var chunk = _Chunks.FirstOrDefault(c => c.ContainsX(x));
        // Chunks without a target are not links. This covers separators, the suffix and the final
        // name.
        if (chunk?.Target == null)
          chunk = null;
        if (_MatchingChunk != chunk)
        {
          _MatchingChunk = chunk;
          InvalidateVisual();
          Cursor = _MatchingChunk != null ? new Cursor(StandardCursorType.Hand) : null;
        }
      }
    }

    /// <summary>
    /// if the mouse moves away, turn off an existing hyperlink
    /// </summary>
    protected override void OnMouseLeave(MouseEventArgs e)
    {
      base.OnMouseLeave(e);
      if (_MatchingChunk != null)
      {
        _MatchingChunk = null;
        InvalidateVisual();
        Cursor = _MatchingChunk != null ? new Cursor(StandardCursorType.Hand) : null;
      }
    }
  }
}

/// <summary>A handler whose sender is typed.</summary>
public delegate void TypedEventHandler<in TSender, in TArgs>(TSender sender, TArgs e);

public class ChunkClickedEventArgs : EventArgs
{
  private readonly string _Target;

  public string Target
  {
    get { return _Target; }
  }

  public ChunkClickedEventArgs(string target)
  {
    _Target = target;
  }
}
