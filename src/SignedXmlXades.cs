/*
 * Extends SignedXml reference resolution so that a Reference URI such as "#abc" can also point at
 * an element held only in the signature's own DataObjects, which the document search done by the
 * base class does not reach.
 */
using System.Xml;
using System.Security.Cryptography.Xml;

namespace COApp
{
    public class SignedXmlXades : SignedXml
    {
        public SignedXmlXades(XmlDocument document)
            : base(document)
        {
        }

        public override XmlElement GetIdElement(XmlDocument document, string idValue)
        {
            XmlElement fromBase = base.GetIdElement(document, idValue);

            if (fromBase != null)
                return fromBase;

            // This fallback runs only when the document search finds nothing; it walks each
            // DataObject's nodes in order and returns the first match.
            foreach (DataObject dataObject in Signature.ObjectList)
            {
                if (dataObject == null || dataObject.Data == null)
                    continue;

                foreach (XmlNode node in dataObject.Data)
                {
                    XmlElement found = FindElementById(node, idValue);

                    if (found != null)
                        return found;
                }
            }

            return null;
        }

        /// <summary>
        /// Searches depth-first, parent before children. On each element it tries the attributes
        /// Id, ID and id in that order, with an exact, case-sensitive value match.
        /// </summary>
        private XmlElement FindElementById(XmlNode node, string idValue)
        {
            if (node == null)
                return null;

            XmlElement element = node as XmlElement;

            if (element != null)
            {
                if (element.HasAttribute("Id") &&
                    element.GetAttribute("Id") == idValue)
                    return element;

                if (element.HasAttribute("ID") &&
                    element.GetAttribute("ID") == idValue)
                    return element;

                if (element.HasAttribute("id") &&
                    element.GetAttribute("id") == idValue)
                    return element;
            }

            foreach (XmlNode child in node.ChildNodes)
            {
                XmlElement found = FindElementById(child, idValue);

                if (found != null)
                    return found;
            }

            return null;
        }
    }
}
