/*
 * Event argument types. SourceEventArgs is an abstract base with two nested types:
 * OutlineChangedEventArgs, which derives from it and carries an ICompletionList, and
 * EditResultEventArgs, which derives from EventArgs directly. DocumentChangedEventArgs carries a
 * marker and a location fixed at construction, plus a payload that can be set later.
 */
using System;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Editor.Interfaces;

public abstract class SourceEventArgs : EventArgs
{
    protected SourceEventArgs()
    {

    }

    public class OutlineChangedEventArgs : SourceEventArgs
    {
        public OutlineChangedEventArgs(ICompletionList outline)
        {
            Outline = outline;
        }

        public readonly ICompletionList Outline;
    }

    /// <summary>
    /// Derives from EventArgs rather than SourceEventArgs, so it is not accepted where a
    /// SourceEventArgs is expected.
    /// </summary>
    public class EditResultEventArgs : EventArgs
    {
        public EditResultEventArgs(ArgumentHintSession result)
        {
            Result = result;
        }

        public readonly ArgumentHintSession Result;
    }
}

public class DocumentChangedEventArgs : EventArgs
{
    public DocumentChangedEventArgs(ReviewMarker document, DravidorDevTools.Editor.Coordinates.SourceCoordinates location)
    {
        Document = (document);
        Location = (location);
    }

    public readonly ReviewMarker Document;
    public readonly DravidorDevTools.Editor.Coordinates.SourceCoordinates Location;
    /// <summary>
    /// The only mutable member; it stays null until it is assigned.
    /// </summary>
    private IDescribedSource payload;
    public IDescribedSource Payload { get { return payload; } set { payload = value; } }
}
