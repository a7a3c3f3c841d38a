/*
 * Defines a family of lookup results: the base class has no members of its own, and each nested
 * subclass carries one kind of payload. These payloads are a JSON list, document paths, symbol
 * locations or persistent scopes, while Placeholder carries none. SymbolLocation, the element type
 * of LocationSet, is a value type whose equality, hash and text form all cover its path, offsets,
 * coordinates and resolved contents.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DravidorDevTools.Documents;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.FileFormats;
using List = DravidorDevTools.FileFormats.JSONObject.List;
using DravidorDevTools.Parsing.SemanticOutline;

public class SymbolLookup2
{
    public class Placeholder : SymbolLookup2
    {
    }
    
    public class ValueList : SymbolLookup2
    {
        public List Items;
    }
    
    public class PathList : SymbolLookup2
    {
        public readonly DocumentPath[] Paths;
        
        /// <summary>
        /// Stores the array as given, so a caller who passes an existing array shares it with this
        /// instance; calling with no arguments yields an empty array.
        /// </summary>
        public PathList(params DocumentPath[] paths)
        {
            Paths = paths;
        }
    }
    
    public class LocationSet : SymbolLookup2
    {
        public SymbolLocation[] Locations;
        
        /// <summary>
        /// Equality is field by field, but the two arrays are compared by reference, so two
        /// locations whose offset arrays hold the same numbers in different array objects are not
        /// equal.
        /// </summary>
        public struct SymbolLocation : IEquatable<SymbolLocation>
        {
            DocumentPath _FilePath;
            int[] _Offsets;
            SourceCoordinates[] _Coordinates;
            public FileContents ResolvedFileContents;
            
            public SymbolLocation(DocumentPath filePath, int[] offsets, SourceCoordinates[] coordinates)
            {
                // A struct constructor must assign every field, so resolved contents start as null
                // and can be set later through the public field.
                ResolvedFileContents = null;
                _FilePath = filePath;
                _Offsets = offsets;
                _Coordinates = coordinates;
            }
            
            public DocumentPath Path
            {
                [ExtraTag]
                get { return _FilePath; }
                set { _FilePath = value; }
            }
            
            public int[] Offsets
            {
                [ExtraTag]
                get { return _Offsets; }
                set { _Offsets = value; }
            }
            
            public SourceCoordinates[] Coordinates
            {
                [ExtraTag]
                get { return _Coordinates; }
                set { _Coordinates = value; }
            }
            
            [ExtraTag]
            public override string ToString()
            {
                StringBuilder stringBuilder = new StringBuilder();
                stringBuilder.Append("SymbolLocationList");
                stringBuilder.Append(" { ");
                // PrintMembers always returns true, so the text always has a space before the
                // closing brace.
                if (PrintMembers(stringBuilder))
                {
                    stringBuilder.Append(' ');
                }
                stringBuilder.Append('}');
                return stringBuilder.ToString();
            }
            
            [ExtraTag]
            private bool PrintMembers(StringBuilder builder)
            {
                builder.Append("Path = ");
                builder.Append(Path.ToString());
                builder.Append(", Offsets = ");
                // Appending an array uses the array's own ToString, which prints its type name
                // rather than its elements; the same holds for Coordinates below.
                builder.Append(Offsets);
                builder.Append(", Coordinates = ");
                builder.Append(Coordinates);
                builder.Append(", ResolvedFileContents = ");
                builder.Append(ResolvedFileContents);
                return true;
            }
            
            public static bool IsNotEqual(SymbolLocation left, SymbolLocation right)
            {
                return !IsEqual(left, right);
            }
            
            public static bool IsEqual(SymbolLocation left, SymbolLocation right)
            {
                return left.Equals(right);
            }
            
            [ExtraTag]
            public override int GetHashCode()
            {
                // Combines the four field hashes by repeated multiply-and-add, covering the same
                // fields as Equals, so locations that compare equal get the same hash.
                return ((EqualityComparer<DocumentPath>.Default.GetHashCode(_FilePath) * -1521134295 + EqualityComparer<int[]>.Default.GetHashCode(_Offsets)) * -1521134295 + EqualityComparer<SourceCoordinates[]>.Default.GetHashCode(_Coordinates)) * -1521134295 + EqualityComparer<FileContents>.Default.GetHashCode(ResolvedFileContents);
            }
            
            [ExtraTag]
            public override bool Equals(object obj)
            {
                // Only a boxed SymbolLocation can match; null or any other type gives false.
                return obj is SymbolLocation && Equals((SymbolLocation)obj);
            }
            
            [ExtraTag]
            public bool Equals(SymbolLocation other)
            {
                return EqualityComparer<DocumentPath>.Default.Equals(_FilePath, other._FilePath) && EqualityComparer<int[]>.Default.Equals(_Offsets, other._Offsets) && EqualityComparer<SourceCoordinates[]>.Default.Equals(_Coordinates, other._Coordinates) && EqualityComparer<FileContents>.Default.Equals(ResolvedFileContents, other.ResolvedFileContents);
            }
            
            /// <summary>
            /// Yields only path, offsets and coordinates; ResolvedFileContents is left out, so
            /// deconstructing and rebuilding a location loses it.
            /// </summary>
            [ExtraTag]
            public void Deconstruct(out DocumentPath path, out int[] offsets, out SourceCoordinates[] coordinates)
            {
                path = Path;
                offsets = Offsets;
                coordinates = Coordinates;
            }
        }
    }
    
    public class ScopeList : SymbolLookup2
    {
        public PersistentScope[] Scopes;
    }
}
