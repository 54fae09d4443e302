// Documentos de la contabilidad electrónica del almacén (estándares 1.1 y 1.3 del SAT).
using System;
using DSLCommon;

namespace DigitalStorage.Documents
{
    /// <summary>
    /// Every class here has the same shape: a generated schema type as the DocumentFiscal argument,
    /// one MetadataType tag and one XSD file name. This one pairs the standard 1.1 pólizas with
    /// ElectronicAccounting.
    /// </summary>
    public class DocumentAccounting : DocumentFiscal<DSLCommon.CFDI.Polizas_1_1>
    {
        /// <summary>
        /// Takes only the index, guid and time zone and passes no body object. The second
        /// constructor also hands the typed document to the base class.
        /// </summary>
        public DocumentAccounting(string indexName, Guid guidDocument, string timeZone) : base(indexName, guidDocument, MetadataType.ElectronicAccounting, timeZone) { }

        public DocumentAccounting(string indexName, Guid guidDocument, DSLCommon.CFDI.Polizas_1_1 document, string timeZone)
            : base(indexName, guidDocument, MetadataType.ElectronicAccounting, document, timeZone) { }

        /// <summary>
        /// Returns a new one-element array on each call. It holds a bare file name with no folder,
        /// so the path depends on how the overriding caller resolves it.
        /// </summary>
        protected override string[] SchemaFiles() { return new[] { "PolizasPeriodo_1_1.xsd" }; }
    }

    /// <summary>
    /// Follows the same pattern for the 1.1 account catalog, tagged AccountingCatalog.
    /// </summary>
    public class DocumentAccountingCatalog : DocumentFiscal<DSLCommon.CFDI.Catalogo_1_1>
    {
        public DocumentAccountingCatalog(string indexName, Guid guidDocument, string timeZone) : base(indexName, guidDocument, MetadataType.AccountingCatalog, timeZone) { }

        public DocumentAccountingCatalog(string indexName, Guid guidDocument, DSLCommon.CFDI.Catalogo_1_1 document, string timeZone)
            : base(indexName, guidDocument, MetadataType.AccountingCatalog, document, timeZone) { }

        protected override string[] SchemaFiles() { return new[] { "CatalogoCuentas_1_1.xsd" }; }
    }

    /// <summary>
    /// Trial balance of standard 1.1, tagged BriefAccounting rather than with a name taken from the
    /// schema.
    /// </summary>
    public class DocumentBriefAccounting : DocumentFiscal<DSLCommon.CFDI.Balanza_1_1>
    {
        public DocumentBriefAccounting(string indexName, Guid guidDocument, string timeZone) : base(indexName, guidDocument, MetadataType.BriefAccounting, timeZone) { }

        public DocumentBriefAccounting(string indexName, Guid guidDocument, DSLCommon.CFDI.Balanza_1_1 document, string timeZone)
            : base(indexName, guidDocument, MetadataType.BriefAccounting, document, timeZone) { }

        protected override string[] SchemaFiles() { return new[] { "BalanzaComprobacion_1_1.xsd" }; }
    }

    /// <summary>
    /// Its tag is AuxCatalog, although the schema is the auxiliary accounts report and not a
    /// catalog.
    /// </summary>
    public class DocumentAuxiliarCtas : DocumentFiscal<DSLCommon.CFDI.AuxiliarCtas>
    {
        public DocumentAuxiliarCtas(string indexName, Guid guidDocument, string timeZone) : base(indexName, guidDocument, MetadataType.AuxCatalog, timeZone) { }

        public DocumentAuxiliarCtas(string indexName, Guid guidDocument, DSLCommon.CFDI.AuxiliarCtas document, string timeZone)
            : base(indexName, guidDocument, MetadataType.AuxCatalog, document, timeZone) { }

        protected override string[] SchemaFiles() { return new[] { "AuxiliarCtas_1_1.xsd" }; }
    }

    /// <summary>
    /// Auxiliary folio report of 1.1, tagged AuxFolios.
    /// </summary>
    public class DocumentAuxiliarFolios : DocumentFiscal<DSLCommon.CFDI.RepAuxFol>
    {
        public DocumentAuxiliarFolios(string indexName, Guid guidDocument, string timeZone) : base(indexName, guidDocument, MetadataType.AuxFolios, timeZone) { }

        public DocumentAuxiliarFolios(string indexName, Guid guidDocument, DSLCommon.CFDI.RepAuxFol document, string timeZone)
            : base(indexName, guidDocument, MetadataType.AuxFolios, document, timeZone) { }

        protected override string[] SchemaFiles() { return new[] { "AuxiliarFolios_1_1.xsd" }; }
    }

    /// <summary>
    /// The 1.3 classes start here. Their MetadataType tags end in _3_3 or 33 rather than 1_3, so
    /// when adding a type, copy the tag from this table instead of deriving it from the schema
    /// version.
    /// </summary>
    public class DocumentAccounting_1_3 : DocumentFiscal<DSLCommon.CFDI.PolizasSACI_1_3>
    {
        public DocumentAccounting_1_3(string indexName, Guid guidDocument, string timeZone) : base(indexName, guidDocument, MetadataType.ElectronicAccounting_3_3, timeZone) { }

        public DocumentAccounting_1_3(string indexName, Guid guidDocument, DSLCommon.CFDI.PolizasSACI_1_3 document, string timeZone)
            : base(indexName, guidDocument, MetadataType.ElectronicAccounting_3_3, document, timeZone) { }

        protected override string[] SchemaFiles() { return new[] { "PolizasPeriodo_1_3.xsd" }; }
    }

    /// <summary>
    /// This tag has no underscore, unlike ElectronicAccounting_3_3. DigitalStorage's search parses
    /// a Type value with Enum.TryParse, which is case-sensitive. Type:"AccountingCatalog33" becomes
    /// its integer and matches, while "AccountingCatalog_3_3" fails to parse and matches nothing.
    /// </summary>
    public class DocumentAccountingCatalog_1_3 : DocumentFiscal<DSLCommon.CFDI.CatalogoSACI_1_3>
    {
        public DocumentAccountingCatalog_1_3(string indexName, Guid guidDocument, string timeZone) : base(indexName, guidDocument, MetadataType.AccountingCatalog33, timeZone) { }

        public DocumentAccountingCatalog_1_3(string indexName, Guid guidDocument, DSLCommon.CFDI.CatalogoSACI_1_3 document, string timeZone)
            : base(indexName, guidDocument, MetadataType.AccountingCatalog33, document, timeZone) { }

        protected override string[] SchemaFiles() { return new[] { "CatalogoCuentas_1_3.xsd" }; }
    }

    /// <summary>
    /// Uses the underscored form, BriefAccounting_3_3, and the same schema name pattern as its 1.1
    /// class.
    /// </summary>
    public class DocumentBriefAccounting_1_3 : DocumentFiscal<DSLCommon.CFDI.BalanzaSACI_1_3>
    {
        public DocumentBriefAccounting_1_3(string indexName, Guid guidDocument, string timeZone) : base(indexName, guidDocument, MetadataType.BriefAccounting_3_3, timeZone) { }

        public DocumentBriefAccounting_1_3(string indexName, Guid guidDocument, DSLCommon.CFDI.BalanzaSACI_1_3 document, string timeZone)
            : base(indexName, guidDocument, MetadataType.BriefAccounting_3_3, document, timeZone) { }

        protected override string[] SchemaFiles() { return new[] { "BalanzaComprobacion_1_3.xsd" }; }
    }

    /// <summary>
    /// Like its 1.1 class, it is tagged as a catalog (AuxCatalog33) while its schema is
    /// AuxiliarCtas_1_3.xsd.
    /// </summary>
    public class DocumentAuxiliarCtas_1_3 : DocumentFiscal<DSLCommon.CFDI.AuxiliarCtasSACI_1_3>
    {
        public DocumentAuxiliarCtas_1_3(string indexName, Guid guidDocument, string timeZone) : base(indexName, guidDocument, MetadataType.AuxCatalog33, timeZone) { }

        public DocumentAuxiliarCtas_1_3(string indexName, Guid guidDocument, DSLCommon.CFDI.AuxiliarCtasSACI_1_3 document, string timeZone)
            : base(indexName, guidDocument, MetadataType.AuxCatalog33, document, timeZone) { }

        protected override string[] SchemaFiles() { return new[] { "AuxiliarCtas_1_3.xsd" }; }
    }

    public class DocumentAuxiliarFolios_1_3 : DocumentFiscal<DSLCommon.CFDI.RepAuxFolSACI_1_3>
    {
        public DocumentAuxiliarFolios_1_3(string indexName, Guid guidDocument, string timeZone) : base(indexName, guidDocument, MetadataType.AuxFolios33, timeZone) { }

        public DocumentAuxiliarFolios_1_3(string indexName, Guid guidDocument, DSLCommon.CFDI.RepAuxFolSACI_1_3 document, string timeZone)
            : base(indexName, guidDocument, MetadataType.AuxFolios33, document, timeZone) { }

        /// <summary>
        /// Lists a single XSD, as every class in this file does; any further schema for this type
        /// would have to be added to this array.
        /// </summary>
        protected override string[] SchemaFiles() { return new[] { "AuxiliarFolios_1_3.xsd" }; }
    }
}
