/*
 * Pairs a file extension with its description in a small value type with public, mutable fields.
 */
using Microsoft.Win32;
using System.Security.Principal;
using System.Xml.Serialization;
namespace MelriLor.Shared
{
    public struct AssociatedFileExtension
    {
        public string Extension;
        public string Description;
    }
}
