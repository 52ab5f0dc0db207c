/*
 * Wraps an XmlDocument, built either from a reply string or from a copy of another document, and
 * keeps its root element. GetSelectNodes and GetSelectSingleNode add a fixed namespace prefix to
 * each element step and evaluate the path from the root, so callers write unprefixed names. The
 * attribute helpers return an empty string rather than null when the root, the node or the
 * attribute is missing.
 */
using System;
using System.Text.RegularExpressions;
using System.Xml;

namespace Evvinor.Plugin.SyncProviderLib.Yahoo.Xml
{
    public class YahooXml : XmlDocument
    {
        /// <summary>
        /// root Element를 리턴
        /// </summary>
        private XmlElement _rootElement;
        public XmlElement RootElement { get { return _rootElement; } }

        /// <summary>
        /// root의 자식들
        /// </summary>
        public XmlNodeList RootChilds
        {
            get
            {
                if (_rootElement != null)
                    return _rootElement.ChildNodes;
                else
                    return null;
            }
        }

        /// <summary>
        /// string을 받아서 XML로 만든다.
        /// </summary>
        /// <param name="xmldata"></param>
        public YahooXml(String xmldata)
        {
            // The resolver is cleared before loading so that external resources referenced by the
            // input are not resolved; malformed text makes LoadXml throw XmlException.
            XmlResolver = null;
            LoadXml(xmldata);
            if (DocumentElement != null)
            {
                _rootElement = DocumentElement;
            }
        }
        /// <summary>
        /// XmlDocument를 받는다.
        /// </summary>
        /// <param name="xmldata"></param>
        public YahooXml(XmlDocument xmldata)
        {
            XmlResolver = null;
            // Setting InnerXml parses the source text again, so this document is independent of
            // xmldata.
            this.InnerXml = xmldata.InnerXml;
            if (DocumentElement != null)
            {
                _rootElement = DocumentElement;
            }
        }

        ~YahooXml()
        {
        }

        /// <summary>
        /// Compares the qualified name, so a prefixed root such as "y:contacts" does not match
        /// "contacts".
        /// </summary>
        public bool IsRootName(string rootname)
        {
            if (_rootElement != null && _rootElement.Name == rootname)
                return true;

            return false;
        }

        public String GetAttributeValue(string attributeName)
        {
            if (_rootElement == null)
                return String.Empty;

            if (_rootElement.Attributes[attributeName] != null)
                return _rootElement.Attributes[attributeName].Value;

            return String.Empty;
        }

                        public String GetAttributeValue(XmlNode node , string attributeName)
        {
            if (node == null)
                return String.Empty;

            if (node.Attributes[attributeName] != null)
                return node.Attributes[attributeName].Value;

            return String.Empty;
        }

        /// <summary>
        /// select => rss/bookmark/bookmark
        /// If the document has no root element, null is returned.
        /// http://msdn2.microsoft.com/en-gb/library/system.xml.xmldocument.createattribute.aspx
        /// </summary>
        /// 
        public XmlNodeList GetSelectNodes(String xpath)
        {
            if (DocumentElement == null)
                return null;

            XmlNamespaceManager ns = new XmlNamespaceManager(NameTable);
            ns.AddNamespace("evvinor", "http://social.yahooapis.com/v1/schema.rng");

            // the prefix goes before each element name (not before a position, an attribute or '.')
            if (xpath.IndexOf("[") == -1)
            {
                // With no predicate, the path stays relative to the root. For example,
                // "contact/fields" becomes "evvinor:contact/evvinor:fields", and attribute steps
                // like "@id" stay unprefixed.
                xpath = Regex.Replace(xpath, "(^|/)(?=[A-Za-z_])", "$1evvinor:");
            }
            else
            {
                // With a predicate, the search covers all descendants of the root. For example,
                // "contact[fields]" becomes "descendant::evvinor:contact[evvinor:fields]".
                xpath = "descendant::evvinor:" + xpath;
                xpath = Regex.Replace(xpath, "([\\[/])(?=[A-Za-z_])", "$1evvinor:");
            }

            // Every constructor sets _rootElement whenever DocumentElement exists, so the null
            // check above also covers it.
            XmlNodeList xnList = _rootElement.SelectNodes(xpath, ns);

            return xnList;
        }

        ///<summary>
        /// select => rss/bookmark/bookmark
        /// If the document has no root element, null is returned.
        ///</summary>
        public XmlNode GetSelectSingleNode(String xpath)
        {
            if (DocumentElement == null)
                return null;

            XmlNamespaceManager ns = new XmlNamespaceManager(NameTable);
            ns.AddNamespace("evvinor", "http://social.yahooapis.com/v1/schema.rng");
            // Unlike GetSelectNodes, every path here is searched among all descendants of the
            // root, with or without a predicate, and the first match in document order is
            // returned.
            xpath = "descendant::evvinor:" + xpath;
            xpath = Regex.Replace(xpath, "([\\[/])(?=[A-Za-z_])", "$1evvinor:");
            XmlNode node = _rootElement.SelectSingleNode(xpath, ns);

            return node;
        }
    }
}
