/*
 * Stores, per key, the page path last selected in a settings tree. XML serialization sees only the
 * Entries array, and setting Entries rebuilds the lookup dictionary from each entry's Key.
 */
using Dravidor.Core.Tools;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace GardaTec.Settings
{
    public class SelectedPreferencesPageCollection
    {
        [XmlIgnore]
        internal Dictionary<string, Entry> Dictionary = new Dictionary<string, Entry>();

        public Entry[] Entries { get => Dictionary.Values.ArraySelect<Entry, Entry>(a => a); set => Dictionary = value.EnsureNotNull().ToOverridingDictionary(a => a.Key); }
        public struct Entry
        {
            public string Key;
            public string[] PagePath;
        }
    }
}
