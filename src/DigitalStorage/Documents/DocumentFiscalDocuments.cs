/*
 * Three DocumentFiscal subclasses, for CFDI 3.x, Retenciones and digital document 1.0. Each fixes
 * its metadata type and names the XSD file that ValidateDocument combines with the PathXSD folder.
 * None overrides SerializeDocument, so all three serialize with the base
 * Serializer.SerializeObject.
 */
using System;
using DSLCommon;

namespace DigitalStorage.Documents
{
    /// <summary>
    /// CFDI 3.x del almacén.
    /// </summary>
    public class DocumentCFDI : DocumentFiscal<DSLCommon.CFDI.Comprobante>
    {
        public DocumentCFDI(string indexName, Guid guidDocument, string timeZone) : base(indexName, guidDocument, MetadataType.CFDI, timeZone) { }

        public DocumentCFDI(string indexName, Guid guidDocument, DSLCommon.CFDI.Comprobante document, string timeZone)
            : base(indexName, guidDocument, MetadataType.CFDI, document, timeZone) { }

        protected override string[] SchemaFiles()
        {
            // A comprobante without a version is treated as 3.3.
            string version = _document.version ?? "3.3";
            // "3.0" gives cfdv3.xsd and "3.2" gives cfdv32.xsd; every other value, such as "3.3"
            // or "4.0", falls to cfdv33.xsd.
            return new[] { version == "3.0" ? "cfdv3.xsd" : version == "3.2" ? "cfdv32.xsd" : "cfdv33.xsd" };
        }
    }

    /// <summary>
    /// Comprobante de Retenciones del almacén.
    /// </summary>
    public class DocumentRetenciones : DocumentFiscal<DSLCommon.CFDI.Retenciones>
    {
        public DocumentRetenciones(string indexName, Guid guidDocument, string timeZone) : base(indexName, guidDocument, MetadataType.Retencion, timeZone) { }

        public DocumentRetenciones(string indexName, Guid guidDocument, DSLCommon.CFDI.Retenciones document, string timeZone)
            : base(indexName, guidDocument, MetadataType.Retencion, document, timeZone) { }

        protected override string[] SchemaFiles()
        {
            // The same single schema is used whatever the document's version.
            return new[] { "retencionpagov1.xsd" };
        }

        /// <summary>
        /// Goes through the base SetMetadataApp, so it replaces any existing
        /// AdditionalInfoRetentions app, and in a "SQL" store it also rewrites the copy already in
        /// the index; being protected, only subclasses can call it.
        /// </summary>
        protected void SetMetadataAppRetenciones(AdditionalRetenciones additional)
        {
            SetMetadataApp(new MetadataAppParam { AppType = MetadataAppType.AdditionalInfoRetentions, ValueProperty = additional });
        }
    }

    /// <summary>
    /// Documento digital 1.0 del almacén.
    /// </summary>
    public class DocumentDoctoDigital_1_0 : DocumentFiscal<DSLCommon.CFDI.DoctoDigital_1_0>
    {
        public DocumentDoctoDigital_1_0(string indexName, Guid guidDocument, string timeZone) : base(indexName, guidDocument, MetadataType.DigitalDocument, timeZone) { }

        public DocumentDoctoDigital_1_0(string indexName, Guid guidDocument, DSLCommon.CFDI.DoctoDigital_1_0 document, string timeZone)
            : base(indexName, guidDocument, MetadataType.DigitalDocument, document, timeZone) { }

        protected override string[] SchemaFiles()
        {
            return new[] { "DoctoDigital_1_0.xsd" };
        }
    }
}
