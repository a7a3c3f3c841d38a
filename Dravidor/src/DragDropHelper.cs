/*
 * Starts drags with a private data object that carries a payload and a tag, which drop handlers
 * read back with the extension methods. The object reports no formats, so the values can only be
 * reached by casting back to it.
 */
using System;
using System.Collections.Generic;
using Avalonia.Input;

public static class DragDropHelper
{

    public static void StartDrag(object data, PointerEventArgs e, object tag, DragDropEffects effects, Type formatType = null) => 
        DragDrop.DoDragDrop(e, new DragDataObject(data, tag, formatType), effects);

    public static object GetDragData(this DragEventArgs e) => (e.Data as DragDataObject)?.Data;
    /// <summary>
    /// Returns the tag, not the payload, and null when the data is foreign or the tag is not a T1.
    /// </summary>
    public static T1 GetDragDataAs<T1>(this DragEventArgs e) where T1 : class => (e.Data as DragDataObject)?.Tag as T1;
    public static void SetDragEffects(this DragEventArgs e, DragDropEffects effects) => e.DragEffects = effects;

    class DragDataObject : IDataObject
    {
        public readonly object Data, Tag;
        public readonly Type FormatType;

        public DragDataObject(object data, object tag, Type formatType)
        {
            Data = data;
            Tag = tag;
            FormatType = formatType;
        }

        public bool Contains(string dataFormat) => false;
        public object Get(string dataFormat) => null;
        public IEnumerable<string> GetDataFormats() => new string[0];
    }
}
