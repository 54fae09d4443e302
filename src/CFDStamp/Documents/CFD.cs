/*
 * Wraps a CFD comprobante held by the DocumentCFD base so it can be sealed and turned into its
 * original string. Issue takes the Addenda off, validates the document, builds the original string
 * from the validated XML through the configured XSLT folder, checks the certificate against the
 * password, and seals the string with the certificate's PFX. It then writes the seal fields back,
 * validates again and restores the Addenda. Both constructors read the XSLT folder from
 * configuration and keep the control tag, whose time zone is used for construction, validation and
 * serialization.
 */
using DigitalStorage.Documents;
using DSLCommon;
using CFDStamp.Utilities;

namespace CFDStamp.Documents
{
    public class CFD : DocumentCFD, Interface.IFiscalDocument
    {
        /// <summary>
        /// Folder from the Fiscal AppSettings PathXSLT entry, handed to the original-string
        /// transform together with the document version.
        /// </summary>
        protected readonly string _pathXSLT;
        protected readonly SaciEntities.Sessions.Etc.ControlTagSaci _controlTag;
        protected readonly System.Guid _guidCertificate;

        #region Constructors
        public CFD(string indexName, System.Guid guidCertificate, System.Guid guidDocument, SaciEntities.Sessions.Etc.ControlTagSaci controlTag)
            : base(indexName, guidDocument, controlTag.timeZone)
        {
            this._pathXSLT = (string)_config.GetValue("Fiscal", "AppSettings", "PathXSLT");
            this._controlTag = controlTag;
            this._guidCertificate = guidCertificate;
        }

        public CFD(string indexName, System.Guid guidCertificate, System.Guid guidDocument, DSLCommon.CFD.Comprobante document, SaciEntities.Sessions.Etc.ControlTagSaci controlTag)
            : base(indexName, guidDocument, document, controlTag.timeZone) 
        {
            this._pathXSLT = (string)_config.GetValue("Fiscal", "AppSettings", "PathXSLT");
            this._controlTag = controlTag;
            this._guidCertificate = guidCertificate;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// The document must have an Emisor whose rfc locates the certificate. A failed XML
        /// validation, before or after sealing, throws ExceptionDSL code 12023, and a failed
        /// certificate check throws 12001. If any step throws, the Addenda stays detached and the
        /// document keeps it as null.
        /// </summary>
        public void Issue(string password)
        {
            DSLCommon.CFD.ComprobanteAddenda addenda = new DSLCommon.CFD.ComprobanteAddenda();

            // The Addenda is detached before validation and sealing, so neither the validated XML
            // nor the original string contains it. Its Any content is kept in a new object and put
            // back only at the end.
            if (this._document.Addenda != null)
            {
                addenda.Any = this._document.Addenda.Any;
                this._document.Addenda = null;
            }
            
            ValidateXMLResponse vxr = this.ValidateDocument(this._controlTag.timeZone);

            if (vxr.HasError)
            {
                DSLCommon.ExceptionDSL exDSL = new DSLCommon.ExceptionDSL(vxr.GetErrorMessageFromArray(vxr.ErrorMessage), "12023", new System.Exception(vxr.GetErrorMessageFromArray(vxr.ErrorMessage)));
                throw exDSL;
            }

            string xmlValid = vxr.xmlValid;
            // Trims the validated XML and removes every character with code 65279 before the XSLT
            // builds the original string from it.
            string cadenaOriginal = this.GetOriginalString(xmlValid.Trim().Replace(((char)65279).ToString(), ""));

            DocumentCertificate doc = new DigitalStorage.Documents.DocumentCertificate(this._indexName, this._guidCertificate, this._document.Emisor.rfc);
            Certificado cer = (Certificado)doc.GetDocument();

            // Besides the error state, this validation yields the PFX that SealDocument uses with
            // the same password.
            ValidateCerResponse vcr = doc.ValidateDocument(password);

            if (vcr.HasError)
            {
                DSLCommon.ExceptionDSL exDSL = new DSLCommon.ExceptionDSL(vcr.GetErrorMessageFromArray(vcr.ErrorMessage), "12001", new System.Exception(vcr.GetErrorMessageFromArray(vcr.ErrorMessage)));
                throw exDSL;
            }
                        
            DSLCommon.SealDataResult res = new SealDocument(password, vcr.PFX).SealData(cadenaOriginal);

            this._document.noCertificado = res.CertificateNumber;
            this._document.sello = res.DigitalSeal;
            this._document.certificado = res.Certificate;

            // The second validation covers the document with its new noCertificado, sello and
            // certificado values.
            vxr = this.ValidateDocument(this._controlTag.timeZone);

            if (vxr.HasError)
            {
                DSLCommon.ExceptionDSL exDSL = new DSLCommon.ExceptionDSL(vxr.GetErrorMessageFromArray(vxr.ErrorMessage), "12023", new System.Exception(vxr.GetErrorMessageFromArray(vxr.ErrorMessage)));
                throw exDSL;
            }

            // A document that had no Addenda, or whose Addenda had a null Any, ends with no
            // Addenda.
            if (addenda.Any != null)
            {
                _document.Addenda = addenda;
            }

        }

        public string GetOriginalString(string xml)
        {
            // The document's version and MetadataType.CFD are passed along with the XSLT folder to
            // choose how the original string is built.
            return Utilities.ComprobanteXML.GetCadenaOriginal(this._pathXSLT, xml, this._document.version,MetadataType.CFD);
        }

        public string GetOriginalStringComprobante()
        {
            string xml = string.Empty;

            // Serializes the document as it is now, including any seal fields Issue has set, using
            // the control tag's time zone.
            xml = FiscalDocumentSerializer.SerializeComprobante(this._document, this._controlTag.timeZone);

            return this.GetOriginalString(xml);
        }

        public string GetOriginalStringTimbreFiscal(string xml)
        {
            throw new System.NotImplementedException("GetOriginalStringTimbreFiscal not implemented");
        }

        public DSLCommon.CFDI.TimbreFiscalDigital GetTimbreFiscal()
        {
            throw new System.NotImplementedException("GetTimbreFiscal not implemented");
        }

        #endregion
    }
}
