/*
 * Holds one XML document parsed from a string and edits it in place, returning the whole
 * serialized XML after each call. Attribute merges follow an ActionIfExists policy.
 * AddElementToDocument appends a raw XML fragment under a path and creates the last path step if
 * it is missing. While doing so it moves the Comprobante's Addenda aside and then back, so the
 * Addenda ends up as the last child. Edits accumulate across calls on one instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace CFDStamp.Utilities
{
    class XmlDocumentManager
    {
        private XmlDocument _xDocument = new XmlDocument();

        public XmlDocumentManager(string docto)
        {
            // Removes every U+FEFF character from the text before parsing, so a byte-order mark
            // carried into the string does not reach LoadXml.
            _xDocument.LoadXml(docto.Replace("\uFEFF", ""));
        }

        /// <summary>
        /// Returns the node's Value, which is the text for an attribute or text node but null for
        /// an element; returns "" when nothing matches.
        /// </summary>
        public string getAttribute(string xpath)
        {
            if (_xDocument.SelectSingleNode(xpath) != null)
            {
                return _xDocument.SelectSingleNode(xpath).Value;
            }
            return "";
        }

        /// <summary>
        /// Attributes missing on the target are always added. An existing one is replaced only
        /// under ReplaceAlways, or under ReplaceIfEmpty when its value is blank. For example,
        /// total="" with ReplaceIfEmpty becomes the new value, while total="5" is kept. A path that
        /// selects no element returns the XML unchanged.
        /// </summary>
        public string AddItemsToDocument(Dictionary<string, string> items, 
            ActionIfExists action, string elementPath = "")
        {
            XmlElement xel;

            if (!string.IsNullOrWhiteSpace(elementPath))
            {
                XmlNode xn = _xDocument.SelectSingleNode(elementPath);
                if (xn == null || xn.NodeType != XmlNodeType.Element)
                    return _xDocument.OuterXml;

                xel = (XmlElement)_xDocument.SelectSingleNode(elementPath);
             
            }
            else
            {

                xel = _xDocument.DocumentElement;
            }

            if (xel == null)
            {
                return
                   _xDocument.OuterXml;
            }

            foreach (KeyValuePair<string, string> item in items)
            {
                XmlNode attr = xel.Attributes.GetNamedItem(item.Key);

                if (attr == null)
                {
                    xel.SetAttribute(item.Key, item.Value);
                    continue;
                }

                if (action == ActionIfExists.ReplaceAlways
                    || (action == ActionIfExists.ReplaceIfEmpty
                    && string.IsNullOrWhiteSpace(attr.Value)))
                {
                    xel.SetAttribute(item.Key, item.Value);
                }
            }

            return _xDocument.OuterXml;
        }

        public string AddElementToDocument(string element, string elementPath, string[] newAttribute)
        {
            bool updateAddenda = false;
            XmlNode nodoAddenda = getAddenda();
            XmlDocument xdEl = new XmlDocument();
            // Parsing the fragment first makes a malformed or multi-root fragment throw before the
            // document is changed.
            xdEl.LoadXml(element);
            // Needed because elementPath may use prefixes declared in the document.
            XmlNamespaceManager nsmgr = GetAllNamespaces(_xDocument);
            XmlElement xel;

            if (!string.IsNullOrWhiteSpace(elementPath))
            {
                XmlNode nodoPath = _xDocument.SelectSingleNode(elementPath, nsmgr);
                if (nodoPath != null && nodoPath.NodeType != XmlNodeType.Element)
                {
                    return _xDocument.OuterXml;
                }

                // Only the last step of the path is created, so its parent path must already
                // exist. The new child is added by rewriting the parent's InnerXml, which rebuilds
                // all of the parent's children.
                if (nodoPath == null)
                {
                    if (nodoAddenda != null)
                    {
                        updateAddenda = true;
                        // Detaching the Addenda first keeps it out of that rebuild; the held node
                        // stays valid for re-appending below.
                        _xDocument.SelectSingleNode("/*[local-name()='Comprobante']").RemoveChild(nodoAddenda);
                    }

                    //name of the new element
                    string newChild = this.XPathChild(elementPath);
                    //where the element should go
                    string parentPath = this.XPathParent(elementPath);

                    _xDocument.SelectSingleNode(parentPath, nsmgr).InnerXml += string.Format("<{0}/>",newChild);

                    nodoPath = _xDocument.SelectSingleNode(elementPath, nsmgr); 
                }

                xel = (XmlElement)nodoPath;
            }
            else
            {
                xel = _xDocument.DocumentElement;
            }
            // Appending through InnerXml reparses the existing children with the fragment as the
            // new last child.
            xel.InnerXml = xel.InnerXml + element;
            if (updateAddenda)
            {
                // Restoring the Addenda after the new content makes it the last child of
                // Comprobante again.
                _xDocument.SelectSingleNode("/*[local-name()='Comprobante']").AppendChild(nodoAddenda);
            }

            return _xDocument.OuterXml;
        }

        private XmlNode getAddenda()
        {
            // local-name() matches the elements whatever namespace they use.
            return _xDocument.SelectSingleNode("/*[local-name()='Comprobante']/*[local-name()='Addenda']");
        }

        /// <summary>
        /// Each path removes only its first match; paths that match nothing are skipped.
        /// </summary>
        public string removeInvalidNode(List<string> invalidNodes)
        {
            foreach (string node in invalidNodes)
            {
                XmlNode tmpNode = _xDocument.SelectSingleNode(@node);
                if (tmpNode != null)
                {
                    tmpNode.ParentNode.RemoveChild(tmpNode);
                }
            }
            return _xDocument.OuterXml;
        }

        /// <summary>
        /// Returns the matched node's full markup, or "" when nothing matches.
        /// </summary>
        public String getNodeDocument(String xpath)
        {
            if (_xDocument.SelectSingleNode(xpath) != null)
            {
                return _xDocument.SelectSingleNode(xpath).OuterXml;
            }
            return "";
        }

        /// <summary>
        /// Applies the same merge rules as AddItemsToDocument, but resolves elementPath with the
        /// document's namespace prefixes.
        /// </summary>
        private string AddAttributesToDocument(Dictionary<string, string> items, ActionIfExists action, string elementPath = "")
        {
            if (string.IsNullOrWhiteSpace(_xDocument.OuterXml))
            {
                return _xDocument.OuterXml;
            }

            XmlElement xel;
            XmlNamespaceManager nsmgr = GetAllNamespaces(_xDocument);

            if (!string.IsNullOrWhiteSpace(elementPath))
            {
                XmlNode xn = _xDocument.SelectSingleNode(elementPath,nsmgr);
                if (xn == null || xn.NodeType != XmlNodeType.Element)
                    return
                        _xDocument.OuterXml;

                xel = (XmlElement)xn;
            }
            else
            {

                xel = _xDocument.DocumentElement;
            }

            if (xel == null)
            {
                return
                    _xDocument.OuterXml;
            }

            foreach (KeyValuePair<string, string> item in items)
            {
                XmlNode attr = xel.Attributes.GetNamedItem(item.Key);

                if (attr == null)
                {
                    xel.SetAttribute(item.Key, item.Value);
                    continue;
                }

                if (action == ActionIfExists.ReplaceAlways
                    || (action == ActionIfExists.ReplaceIfEmpty
                    && string.IsNullOrWhiteSpace(attr.Value)))
                {
                    xel.SetAttribute(item.Key, item.Value);
                }
            }

            return _xDocument.OuterXml;
        }

        /// <summary>
        /// Walks every element and registers each namespace declared on it. The default namespace
        /// goes under the prefix "DEFAULT", because XPath 1.0 cannot select a default-namespace
        /// element without a prefix, so paths can write DEFAULT:name.
        /// </summary>
        private XmlNamespaceManager GetAllNamespaces(XmlDocument xDoc)
        {
            XmlNamespaceManager namespaces = new XmlNamespaceManager(xDoc.NameTable);

            var nav = xDoc.CreateNavigator();
            while (nav.MoveToFollowing(System.Xml.XPath.XPathNodeType.Element))
            {
                var scopeNs = nav.GetNamespacesInScope(XmlNamespaceScope.Local);
                foreach (var ns in scopeNs)
                {
                    var key = ns.Key;
                    if (string.IsNullOrEmpty(key))
                        key = "DEFAULT";

                    namespaces.AddNamespace(key, ns.Value);
                }
            }
            return namespaces;
        }

        /// <summary>
        /// Get the parent from it's child Xpath
        /// </summary>
        /// <param name="xpath"></param>
        /// <returns>xpath of the parent Node</returns>
        private String XPathParent(String xpath)
        {
            // "/a/b/c" gives "/a/b". A path with no '/' gives -1 here, and Substring then throws
            // ArgumentOutOfRangeException.
            int lastCharPos = xpath.LastIndexOf('/');
            return xpath.Substring(0, lastCharPos);
        }

        /// <summary>
        /// Get the child from the parent xpath
        /// </summary>
        /// <param name="xpath"></param>
        /// <returns>Child name</returns>
        private String XPathChild(String xpath)
        {
            int lastCharPos = xpath.LastIndexOf('/');
            // "/a/b/c" gives "c"; with no '/' the index becomes 0 and the whole string is
            // returned.
            return xpath.Substring(lastCharPos += 1);
        }

        /// <summary>
        /// Policy used by the attribute merges when the attribute already exists on the element.
        /// </summary>
        public enum ActionIfExists
        {
            NotReplace = 0,
            ReplaceIfEmpty = 1,
            ReplaceAlways = 2
        }
    }
}
