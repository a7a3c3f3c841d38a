/*
 * Identifies a tool window by three fields: the string form of its control, the control's runtime
 * type name and an optional instance path. It stores that identity as a "ToolWindow" XML element
 * and reads it back. Equality and hashing use all three fields; WithoutInstancePath drops the path
 * so another one can be applied.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Dravidor.Core.Tools;

namespace Dravidor.IDE.GUI.Root
{
    public struct ToolWindowKey
    {
        public string Type;
        public string Kind;
        public string InstancePath;

        public bool IsValid => Type != null && Kind != null;

        public WithoutInstancePath StripInstancePath() => new WithoutInstancePath(Type, Kind);

        public ToolWindowKey(object controlReference)
        {
            InstancePath = null;
            // A null control gives a key whose IsValid is false.
            if (controlReference == null)
                Type = Kind = null;
            else
            {
                Type = controlReference.ToString();
                Kind = controlReference.GetType().Name;
            }
        }

        public static ToolWindowKey FromXmlElement(XmlElement storedNode)
        {
            if (storedNode.TryGetAttribute("Type", out var type) && storedNode.TryGetAttribute("Kind", out var kind))
            {
                return new ToolWindowKey { Type = type, Kind = kind, InstancePath = storedNode.InnerText.NullIfEmpty() };
            }
            // Returned when either attribute is missing; IsValid is false for it.
            return default;
        }

        public XmlElement ToXMLElement()
        {
            if (!IsValid)
                return null;
            // The element belongs to a new XmlDocument and is not attached to it, so a caller must
            // import it into the target document before appending it.
            var doc = new XmlDocument();
            var result = doc.CreateElement("ToolWindow");
            result.SetAttribute("Kind", Kind);
            result.SetAttribute("Type", Type);
            if (!string.IsNullOrEmpty(InstancePath))
                result.InnerText = InstancePath;
            return result;
        }

        /// <summary>
        /// For example, Kind "Panel", Type "Output" and path "a" give "Panel/Output/a"; a blank
        /// path adds nothing.
        /// </summary>
        public override string ToString() => Kind + "/" + Type + (string.IsNullOrWhiteSpace(InstancePath) ? "" : ("/" + InstancePath));
        public override bool Equals(object obj)
        {
            if (obj is ToolWindowKey key)
                return Type == key.Type && Kind == key.Kind && InstancePath == key.InstancePath;
            return false;
        }

        public override int GetHashCode()
        {
            int hashCode = -1172791592;
            // EqualityComparer.Default hashes null as zero, so keys with unset fields hash without
            // throwing.
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Type);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Kind);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(InstancePath);
            return hashCode;
        }

        public record struct WithoutInstancePath(string Type, string Kind)
        {
            public ToolWindowKey WithInstanceID(string instancePath) => new ToolWindowKey { Type = Type, Kind = Kind, InstancePath = instancePath };
        }
    }
}
