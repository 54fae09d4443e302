/*
 * Loads key/value settings for one document type from an XML file and answers lookups on them in
 * memory. LoadConfigItems selects the Document element whose type attribute equals documentType
 * and turns each child node's type, key and value attributes into one item. The query methods then
 * filter that list. Each load appends to the list, so loading twice keeps both sets of items.
 */
using DSLCommon;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System;


namespace CFDStamp.Utilities
{
    class DocumentConfigItems
    {
        #region Declarations

        /// <summary>
        /// Filled only by LoadConfigItems and read by the query methods.
        /// </summary>
        private List<DocumentConfigItem> documentConfigItems;

        #endregion

        #region Constructor

        public DocumentConfigItems()
        {
            documentConfigItems = new List<DocumentConfigItem>();
        }

        #endregion

        #region Methods

        public void LoadConfigItems(string filePath, string documentType)
        {
            string xPath = "Documents/Document[@type='{0}']";
            XMLDictionaryManager dictionaryManager = new XMLDictionaryManager(filePath);
            // The XPath goes through getSection, which prefixes "//", so the Documents element can
            // sit at any depth in the file.
            var section = dictionaryManager.getSection(string.Format(xPath, documentType));

            foreach (XmlNode node in section.ChildNodes)
            {
                // Every child node must carry type, key and value attributes, because each one is
                // read through the attribute indexer.
                documentConfigItems.Add(new DocumentConfigItem()
                {
                    Type = node.Attributes["type"].Value,
                    Key = node.Attributes["key"].Value,
                    Value = node.Attributes["value"].Value
                });
            }
        }

        public DocumentConfigItem GetConfigItem(string type, string key)
        {
            // Returns the first item that matches both type and key, so a later duplicate pair is
            // never reached; returns null when nothing matches.
            return documentConfigItems.FirstOrDefault(e => e.Type == type && e.Key == key);
        }

        public string GetConfigItemValue(string type, string key)
        {
            var item = documentConfigItems.FirstOrDefault(e => e.Type == type && e.Key == key);

            // Same lookup as GetConfigItem, but it reports a missing pair as a null value instead
            // of a null item.
            if (item == null)
            {
                return null;
            }

            return item.Value;
        }

        public List<DocumentConfigItem> GetConfigItems(string type)
        {
            // Returns a new list that keeps load order, and an empty list when the type is absent,
            // so callers can change it without touching the stored items.
            return documentConfigItems.Where(e => e.Type == type).ToList();
        }

        #endregion
    }
}
