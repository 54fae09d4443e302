/*
 * Maps metadata types to fiscal document classes and builds the matching document for a stored
 * item. CreateDocument reads the item's metadata and records its type in the instance. It then has
 * CreateInstance look up the class in the table filled by the constructor and construct it with
 * the four caller arguments. A built document gets that metadata attached before it is returned,
 * and a type with no mapped class yields null.
 */
using CFDStamp.Documents;
using CFDStamp.Interface;
using DigitalStorage;
using DigitalStorage.Documents;
using DSLCommon;
using System;
using System.Collections.Generic;

namespace CFDStamp.Implement
{
    public class FiscalDocumentFactory
    {
        /// <summary>
        /// Each mapped class needs a public constructor taking (string, Guid, Guid, ControlTagSaci)
        /// in that order, because CreateInstance passes exactly those arguments; a missing
        /// constructor makes Activator throw.
        /// </summary>
        private Dictionary<MetadataType, Type> _documents;
        /// <summary>
        /// Holds the type of the most recent CreateDocument call and keeps the enum default until
        /// the first call.
        /// </summary>
        private MetadataType _type;

        public FiscalDocumentFactory()
        {
            _documents = new Dictionary<MetadataType, Type>();
            _documents.Add(DSLCommon.MetadataType.CFD, typeof(CFDStamp.Documents.CFD));
            _documents.Add(DSLCommon.MetadataType.CFDI22, typeof(CFDStamp.Documents.CFDI));
            _documents.Add(DSLCommon.MetadataType.Retencion, typeof(CFDStamp.Documents.Retenciones));
            _documents.Add(DSLCommon.MetadataType.ElectronicAccounting, typeof(CFDStamp.Documents.Accounting));
            _documents.Add(DSLCommon.MetadataType.BriefAccounting, typeof(CFDStamp.Documents.BriefAccounting));
            _documents.Add(DSLCommon.MetadataType.AccountingCatalog, typeof(CFDStamp.Documents.AccountingCatalog));
            _documents.Add(DSLCommon.MetadataType.AuxCatalog, typeof(CFDStamp.Documents.AuxiliarCtas));
            _documents.Add(DSLCommon.MetadataType.AuxFolios, typeof(CFDStamp.Documents.AuxiliarFolios));
            _documents.Add(DSLCommon.MetadataType.ElectronicAccounting_3_3, typeof(CFDStamp.Documents.Accounting_1_3));
            _documents.Add(DSLCommon.MetadataType.BriefAccounting_3_3, typeof(CFDStamp.Documents.BriefAccounting_1_3));
            _documents.Add(DSLCommon.MetadataType.AccountingCatalog33, typeof(CFDStamp.Documents.AccountingCatalog_1_3));
            _documents.Add(DSLCommon.MetadataType.AuxCatalog33, typeof(CFDStamp.Documents.AuxiliarCtas_1_3));
            _documents.Add(DSLCommon.MetadataType.AuxFolios33, typeof(CFDStamp.Documents.AuxiliarFolios_1_3));
        }

        /// <summary>
        /// Reports the type seen by the last CreateDocument call, even when that call returned
        /// null.
        /// </summary>
        public MetadataType GetType {
            get {
                return _type;
            }
        }

        public IFiscalDocument CreateDocument(String guidDSL, Guid guidCertificate, Guid guidDocument, SaciEntities.Sessions.Etc.ControlTagSaci controlTag) {
            IFiscalDocument document = null;
            DocumentMetaData metadataDocument = new DocumentMetaData(guidDocument, guidDSL);
            
            Metadata metadata = metadataDocument.GetMetadata();
            // Stored before the instance is built, so the GetType property reflects this item even
            // when its type has no mapped class.
            _type = metadata.Type;
            document = this.CreateInstance(metadata.Type, guidDSL, guidCertificate, guidDocument, controlTag);

            // The cast assumes every mapped class also implements
            // DigitalStorage.Interface.IDocument, or it throws InvalidCastException; null results
            // skip it.
            if (document != null) {
                ((DigitalStorage.Interface.IDocument)document).SetDocument(metadata);
            }
            return document;
        }

        private IFiscalDocument CreateInstance(MetadataType type, params object[] args) {
            Type typeToCreate = this.GetTypeToCreate(type);
            // The "as" cast turns an instance that is not an IFiscalDocument into null instead of
            // throwing.
            return typeToCreate == null ? null : Activator.CreateInstance(typeToCreate, args) as IFiscalDocument;
        }//CreateInstance

        /// <summary>
        /// Linear scan of the table, returning null for an unmapped type where a dictionary indexer
        /// would throw KeyNotFoundException.
        /// </summary>
        private Type GetTypeToCreate(MetadataType type) {
            foreach (KeyValuePair<MetadataType, Type> pair in _documents) {
                if (pair.Key == type)
                    return pair.Value;
            }
            return null;
        }//T GetTypeToCreate() 
    }//FiscalDocumentFactory
}//CFDStamp.Implement
