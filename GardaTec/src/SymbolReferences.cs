/*
 * Defines a base type with no data and three derived reference kinds: a document path with a
 * pinned flag, a scoped name with a location and label, and a full symbol entry. Each derived type
 * takes all its data in its constructor and exposes it read-only.
 */
using DravidorDevTools.Documents;
using DravidorDevTools.Parsing.SemanticOutline;
using DravidorDevTools.Tools;

public class SymbolReferences
{
    public SymbolReferences()
    {
    }

    public class DocumentTarget : SymbolReferences
    {
        public readonly DocumentPath Document;
        readonly bool _IsPinned;

        /// <summary>
        /// The pinned flag cannot change after construction and is read only through IsPinned.
        /// </summary>
        public DocumentTarget(DocumentPath document, bool isPinned)
        {
            Document = document;
            _IsPinned = isPinned;
        }

        public bool IsPinned => _IsPinned;
    }

    public class SymbolReference2 : SymbolReferences
    {
        public readonly IndexableName Scope;
        public readonly INameFormatter Location;
        private readonly string _Label;

        public SymbolReference2(IndexableName scope, INameFormatter location, string label)
        {
            // Keeps the scope after ReduceMultipleIdenticalQueries rather than as passed, so Scope
            // may differ from the constructor argument.
            Scope = scope.ReduceMultipleIdenticalQueries();
            Location = location;
            _Label = label;
        }

        public string Label => _Label;
    }

    public class SymbolEntry : SymbolReferences
    {
        public SymbolEntry(DocumentPath sourceDocument, DriverSpecificSymbolID symbolId, GeneralizedSymbolType symbolType, string displayName, string title, string signature, bool isExported)
        {
            SourceDocument = sourceDocument;
            SymbolId = symbolId;
            SymbolType = symbolType;
            DisplayName = displayName;
            Title = title;
            Signature = signature;
            IsExported = isExported;
        }

        public readonly DocumentPath SourceDocument;
        public readonly DriverSpecificSymbolID SymbolId;
        public readonly GeneralizedSymbolType SymbolType;
        public readonly string DisplayName;
        public readonly string Title;
        public readonly string Signature;
        public readonly bool IsExported;

        /// <summary>
        /// Shows the Title rather than DisplayName wherever the entry is turned into a string.
        /// </summary>
        public override string ToString() => Title;
    }
}
