using System;
using System.Xml;
using DigitalStorage.Documents;
using DSLCommon;

namespace CFDStamp.DoctoDigital
{
    /// <summary>
    /// Documento digital (DPIVA) del almacén que se envía al PSRDD: su contenido, certificado y firma, y el sello
    /// digital, estado y datos que recibe al timbrarse.
    /// </summary>
    public class DoctoDigitalBase
    {
        private readonly string _indexName;
        private readonly Guid _documentGuid;
        private readonly XmlDocument _document = new XmlDocument();

        public DoctoDigitalBase(Guid dslGuid, Guid documentGuid, string xml)
        {
            _indexName = dslGuid.ToString();
            _documentGuid = documentGuid;
            _document.LoadXml(xml);
        }

        public string GetContents() { return _document.OuterXml; }

        public string GetCertificate() { return _document.DocumentElement.GetAttribute("Cert"); }

        public string GetSignature() { return _document.DocumentElement.GetAttribute("Firma"); }

        private DocumentComprobante Stored()
        {
            return new DocumentComprobante(_indexName, _documentGuid);
        }

        /// <summary>
        /// Agrega al documento guardado el sello digital que devolvió el PSRDD.
        /// </summary>
        public void InsertSeal(string seal)
        {
            XmlDocumentFragment fragment = _document.CreateDocumentFragment();
            fragment.InnerXml = seal;
            _document.DocumentElement.AppendChild(fragment);
            DocumentComprobante stored = Stored();
            stored.SetDocument(_document.OuterXml);
            stored.SetMetadata();
        }

        public void SetMetadataEstatus(MetadataEstatus status)
        {
            Stored().SetMetadata(status);
        }

        public void SetAdditionalMetadata(AdditionalDoctoDigital additional)
        {
            DocumentComprobante stored = Stored();
            stored.SetMetadataApp(new MetadataAppParam { AppType = MetadataAppType.OtraAplicacion, ValueProperty = additional });
            stored.SetMetadata();
        }
    }

    public static class DoctoDigitalFactory
    {
        /// <summary>
        /// Documento digital del almacén a partir de su XML.
        /// </summary>
        public static DoctoDigitalBase CreateDoctoDigital(Guid dslGuid, MetadataType documentType, Guid documentGuid, string xml, SaciEntities.Sessions.Type appType, string rfc)
        {
            return new DoctoDigitalBase(dslGuid, documentGuid, xml);
        }
    }
}
