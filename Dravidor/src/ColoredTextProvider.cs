/*
 * Holds text and lazily builds its colored blocks from a colorizer set through SetSource, caching
 * the result until SetSource clears the cache and notifies listeners.
 */
using Dravidor.Core.Text;
using System;
using System.ComponentModel;

public class ColoredTextProvider : TextProviderBase, INotifyPropertyChanged
{
    ColoredTextBlockCollection _coloredBlocks;
    /// <summary>
    /// Marks the cache as filled even when the result is null, so a null colorizer isn't asked
    /// again on each read.
    /// </summary>
    bool _coloredBlocksInitialized;
    TextColorizer _column;
    Type _columnType;
    int _columnRow;

    public ColoredTextProvider(string text) : base(text) { }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// The tuple sets the flag and stores the result, then Item2 returns that stored result.
    /// </summary>
    public virtual ColoredTextBlockCollection ColoredBlocks => _coloredBlocksInitialized ?
        _coloredBlocks : (_coloredBlocksInitialized = true, _coloredBlocks = _column?.PatchEnumsWithColors(Text, _columnType, _columnRow, null)).Item2;

    protected virtual void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    public virtual ColorizeStatus ValidateSource(TextColorizer column)
    {
        // A null colorizer yields None, not NotApplicable.
        if (column != null && !column.IsApplicable(Text))
            return ColorizeStatus.NotApplicable;
        return ColorizeStatus.None;
    }

    internal void SetSource(TextColorizer column, Type columnType, int columnRow)
    {
        _coloredBlocksInitialized = false;
        _column = column;
        _columnType = columnType;
        _columnRow = columnRow;
        OnPropertyChanged(nameof(ColoredBlocks));
    }
}
