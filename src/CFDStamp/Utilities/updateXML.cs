/*
 * Adds one attribute to a stored CFDI document identified by a GUID and a session. addAttribute
 * first calls getDocument, which picks the storage backend by the company's storage name ("Lucene"
 * or any other) and loads the XML. It then appends the attribute to the node selected by Xpath and
 * calls saveDocument, which writes back through the same backend object held in cfdi. Errors are
 * caught and their messages kept in Exception. addAttribute returns true only when the save
 * succeeds.
 */
using System;
using System.Xml;
using System.Linq;
using SaciEntities.Sessions.Etc;
using DigitalStorage;

namespace CFDStamp.Utilities
{
    public class updateXML
    {
        private String xpath;
        private string attributeValue;
        private string attributeName;
        private Guid docGUID;
        private ObSession session;
        private string exception;
        /// <summary>
        /// Typed dynamic because the two backend classes are unrelated; getDocument must set it
        /// before saveDocument runs.
        /// </summary>
        private dynamic cfdi;
        /// <summary>
        /// Starts empty, so a failed or empty load leaves InnerXml as "", which addAttribute
        /// checks.
        /// </summary>
        private XmlDocument comprobanteCFDI = new XmlDocument();
        private const String STR_COMPANY = "company";
        private const String STR_SESSION = "session";

        public String AttributeValue
        {
            get
            {
                return attributeValue;
            }
            set
            {
                attributeValue = value;
            }
        }

        public String AttributeName
        {
            get
            {
                return attributeName;
            }

            set
            {
                attributeName = value;
            }
        }

        public Guid DocGUID
        {
            get
            {
                return docGUID;
            }

            set
            {
                docGUID = value;
            }
        }

        public ObSession Session
        {
            get
            {
                return session;
            }

            set
            {
                session = value;
            }
        }

        public String Xpath
        {
            get
            {
                return xpath;
            }

            set
            {
                xpath = value;
            }
        }

        public String Exception
        {
            get
            {
                return exception;
            }

            set
            {
                exception = value;
            }
        }

        public XmlDocument ComprobanteCFDI
        {
            get
            {
                return comprobanteCFDI;
            }

            set
            {
                comprobanteCFDI = value;
            }
        }

        public updateXML(String xpath, String attributeValue, String attributeName, Guid docguid, ObSession session)
        {
            Xpath = xpath;
            AttributeValue = attributeValue;
            AttributeName = attributeName;
            DocGUID = docguid;
            Session = session;
        }

        private void getDocument()
        {
            try
            {
                // The name is compared with "Lucene" by exact ordinal match; any other value uses
                // the StorageBaseEntities backend.
                if (StorageTypeList.getActualStorageName(session.ControlTagSaci.GuidDSL, STR_COMPANY, false).Equals("Lucene"))
                {
                    cfdi = new DigitalStorage.Documents.DocumentComprobante(Session.ControlTagSaci.GuidDSL, DocGUID);
                    String returnedGetDoc = cfdi.GetDocument();
                    // An empty result leaves ComprobanteCFDI empty rather than attempting to parse
                    // "".
                    if (returnedGetDoc != "")
                        ComprobanteCFDI.LoadXml(returnedGetDoc);
                }
                else {
                    cfdi = new StorageBaseEntities.DocumentComprobante(Session.ControlTagSaci.GuidDSL,DocGUID, session.Guid.ToString(), "");
                    String returnedGetDoc = cfdi.GetDocument();
                    if (returnedGetDoc != "")
                        ComprobanteCFDI.LoadXml(returnedGetDoc);
                }
            }
            catch (Exception ex)
            {
                // Only the message is kept; the document stays empty, so addAttribute returns
                // false.
                Exception = ex.Message;
            }
        }

        public bool addAttribute()
        {
            getDocument();  //Getting Document
            if (ComprobanteCFDI.InnerXml != "") //If Document is Obtained
            {
                try
                {
                    // The attribute has no namespace. XmlAttributeCollection.Append replaces an
                    // existing attribute with the same name, so a repeated call overwrites the
                    // value instead of duplicating it.
                    XmlAttribute newAttribute = ComprobanteCFDI.CreateAttribute(AttributeName); //Creating New Attribute
                    newAttribute.Value = AttributeValue;    //Setting Attribute Value
                    // When the path matches no node, the method falls through and returns false
                    // without setting Exception.
                    XmlNode nodeTarget = ComprobanteCFDI.SelectSingleNode(Xpath);
                    if (nodeTarget != null)
                    {
                        nodeTarget.Attributes.Append(newAttribute); //Add New Attributte
                        return saveDocument() == 1;                //Save Document
                    }
                }
                catch (Exception ex)
                {
                    Exception = ex.Message;
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns 1 on success and 0 after storing the exception message. The backend branch
        /// repeats the storage-name check from getDocument, and SetMetadata runs for both backends.
        /// </summary>
        private int saveDocument()
        {
            try
            {
                if (StorageTypeList.getActualStorageName(session.ControlTagSaci.GuidDSL, STR_COMPANY, false).Equals("Lucene"))
                {
                    cfdi.SetDocument(ComprobanteCFDI.InnerXml);  //Setting Document

                }
                else
                {
                    cfdi.SetDocumentToMetadata(ComprobanteCFDI.InnerXml);
                }

                cfdi.SetMetadata();
            }
            catch (Exception ex)
            {
                Exception = ex.Message;
                return 0;
            }
            return 1;
        }

    }
}
