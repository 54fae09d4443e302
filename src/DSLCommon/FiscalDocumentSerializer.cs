/*
 * Turns fiscal and accounting document objects into XML text by handing each one to Serializer.
 * Every method except the Timbre Fiscal Digital one calls Serializer.SerializeObject, so the root
 * name and namespace of the output come from the class passed in. The overload or method the
 * caller picks therefore fixes the document version that is written.
 */
namespace DSLCommon
{
    /// <summary>
    /// XML de los documentos fiscales tal como se guardan y se transforman en su cadena original. Las fechas de los
    /// documentos se conservan como texto, por lo que el huso horario de la empresa no las altera.
    /// </summary>
    public static class FiscalDocumentSerializer
    {
        /// <summary>
        /// The CFD and CFDI overloads share one name, and the compile-time type of comprobante
        /// decides which one runs.
        /// </summary>
        public static string SerializeComprobante(CFD.Comprobante comprobante, string timeZone)
        {
            return Serializer.SerializeObject(comprobante);
        }

        public static string SerializeComprobante(CFDI.Comprobante comprobante, string timeZone)
        {
            return Serializer.SerializeObject(comprobante);
        }

        public static string SerializeRetenciones(CFDI.Retenciones retenciones, string timeZone)
        {
            return Serializer.SerializeObject(retenciones);
        }

        public static string SerializeDoctoDigital_1_0(CFDI.DoctoDigital_1_0 document, string timeZone)
        {
            return Serializer.SerializeObject(document);
        }

        /// <summary>
        /// XML del Timbre Fiscal Digital, del SAT o de la respuesta del PAC.
        /// </summary>
        public static string SerializeTimbreFiscalDigital<T>(T timbre, string timeZone)
        {
            // Unlike the other methods, this one has Serializer declare the tfd prefix for the
            // TimbreFiscalDigital namespace. Because it is generic, it accepts either timbre
            // class.
            return Serializer.SerializeObjectAddingNamespace(timbre, "http://www.sat.gob.mx/TimbreFiscalDigital", "tfd");
        }
        /// <summary>
        /// Handles version 1_1 Polizas. The 1_3 counterpart is SerializeAccounting_1_3, whose class
        /// carries the ContabilidadE 1_3 namespace instead.
        /// </summary>
        public static string SerializeAccounting(CFDI.Polizas_1_1 document, string timeZone)
        {
            return Serializer.SerializeObject(document);
        }

        public static string SerializeAccountingCatalog(CFDI.Catalogo_1_1 document, string timeZone)
        {
            return Serializer.SerializeObject(document);
        }

        /// <summary>
        /// Serializes the version 1_1 Balanza document. SerializeBriefAccounting_1_3 is its 1_3
        /// counterpart.
        /// </summary>
        public static string SerializeBriefAccounting(CFDI.Balanza_1_1 document, string timeZone)
        {
            return Serializer.SerializeObject(document);
        }

        public static string SerializeAuxiliarCtas(CFDI.AuxiliarCtas document, string timeZone)
        {
            return Serializer.SerializeObject(document);
        }

        public static string SerializeAuxiliarFolios(CFDI.RepAuxFol document, string timeZone)
        {
            return Serializer.SerializeObject(document);
        }

        public static string SerializeAccounting_1_3(CFDI.PolizasSACI_1_3 document, string timeZone)
        {
            return Serializer.SerializeObject(document);
        }

        public static string SerializeAccountingCatalog_1_3(CFDI.CatalogoSACI_1_3 document, string timeZone)
        {
            return Serializer.SerializeObject(document);
        }

        public static string SerializeBriefAccounting_1_3(CFDI.BalanzaSACI_1_3 document, string timeZone)
        {
            return Serializer.SerializeObject(document);
        }

        public static string SerializeAuxiliarCtas_1_3(CFDI.AuxiliarCtasSACI_1_3 document, string timeZone)
        {
            return Serializer.SerializeObject(document);
        }

        /// <summary>
        /// Writes RepAuxFol in the AuxiliarFolios 1_3 namespace, mirroring SerializeAuxiliarFolios
        /// for 1_1.
        /// </summary>
        public static string SerializeAuxiliarFolios_1_3(CFDI.RepAuxFolSACI_1_3 document, string timeZone)
        {
            return Serializer.SerializeObject(document);
        }
    }
}
