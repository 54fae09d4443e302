/*
 * Maps the SAT electronic accounting XML documents for XmlSerializer. AccountingDocument holds the
 * attributes that every kind shares, and each subclass only fixes the root element name and
 * namespace. The same root name, such as Polizas, is therefore told apart between versions 1_1 and
 * 1_3 by namespace alone.
 */
using System.Xml;
using System.Xml.Serialization;

namespace DSLCommon.CFDI
{
    /// <summary>
    /// Documento de la contabilidad electrónica del SAT: RFC, número de certificado, sello y certificado; los demás
    /// atributos y nodos se conservan en las propiedades Any.
    /// </summary>
    public abstract class AccountingDocument
    {
        /// <summary>
        /// Keeps the namespace prefixes read from the document so they are declared again when it
        /// is serialized.
        /// </summary>
        [XmlNamespaceDeclarations]
        public XmlSerializerNamespaces xmlns { get; set; }

        [XmlAttribute] public string Version { get; set; }
        [XmlAttribute] public string RFC { get; set; }
        [XmlAttribute] public string noCertificado { get; set; }
        [XmlAttribute] public string Sello { get; set; }
        [XmlAttribute] public string Certificado { get; set; }
        /// <summary>
        /// Attributes and child elements with no mapped property land in AnyAttr and Any and are
        /// written back out. Deserializing and then serializing keeps them instead of dropping
        /// them.
        /// </summary>
        [XmlAnyAttribute] public XmlAttribute[] AnyAttr { get; set; }
        [XmlAnyElement] public XmlElement[] Any { get; set; }
    }

    [XmlRoot("Polizas", Namespace = "www.sat.gob.mx/esquemas/ContabilidadE/1_1/PolizasPeriodo")] public class Polizas_1_1 : AccountingDocument { }
    [XmlRoot("Catalogo", Namespace = "www.sat.gob.mx/esquemas/ContabilidadE/1_1/CatalogoCuentas")] public class Catalogo_1_1 : AccountingDocument { }
    [XmlRoot("Balanza", Namespace = "www.sat.gob.mx/esquemas/ContabilidadE/1_1/BalanzaComprobacion")] public class Balanza_1_1 : AccountingDocument { }
    [XmlRoot("AuxiliarCtas", Namespace = "www.sat.gob.mx/esquemas/ContabilidadE/1_1/AuxiliarCtas")] public class AuxiliarCtas : AccountingDocument { }
    [XmlRoot("RepAuxFol", Namespace = "www.sat.gob.mx/esquemas/ContabilidadE/1_1/AuxiliarFolios")] public class RepAuxFol : AccountingDocument { }
    /// <summary>
    /// A Polizas root in the 1_3 namespace deserializes only into this class. Reading it with
    /// Polizas_1_1 fails because the namespaces differ.
    /// </summary>
    [XmlRoot("Polizas", Namespace = "www.sat.gob.mx/esquemas/ContabilidadE/1_3/PolizasPeriodo")] public class PolizasSACI_1_3 : AccountingDocument { }
    [XmlRoot("Catalogo", Namespace = "www.sat.gob.mx/esquemas/ContabilidadE/1_3/CatalogoCuentas")] public class CatalogoSACI_1_3 : AccountingDocument { }
    [XmlRoot("Balanza", Namespace = "www.sat.gob.mx/esquemas/ContabilidadE/1_3/BalanzaComprobacion")] public class BalanzaSACI_1_3 : AccountingDocument { }
    [XmlRoot("AuxiliarCtas", Namespace = "www.sat.gob.mx/esquemas/ContabilidadE/1_3/AuxiliarCtas")] public class AuxiliarCtasSACI_1_3 : AccountingDocument { }
    [XmlRoot("RepAuxFol", Namespace = "www.sat.gob.mx/esquemas/ContabilidadE/1_3/AuxiliarFolios")] public class RepAuxFolSACI_1_3 : AccountingDocument { }
}
