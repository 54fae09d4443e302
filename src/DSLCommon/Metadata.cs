using System;
using System.Xml;
using System.Xml.Serialization;

namespace DSLCommon
{
    /// <summary>
    /// Estado de un documento del almacén.
    /// </summary>
    public enum MetadataEstatus
    {
        Sellado,
        Emitido,
        Invoiced,
        SelladoTimbrado,
        TimbradoPendienteCaptcha,
        TimbradoFallido,
        Timbrado_Sin_Acuse_posdatado,
        AcuseRecepcion_Correcto,
        AcuseRecepcion_Erroneo
    }

    /// <summary>
    /// Documento tal como lo guarda el almacén: identificador, tipo, hash, fecha, el cuerpo (Document), las
    /// aplicaciones de metadatos y las referencias a otros documentos.
    /// </summary>
    [XmlRoot("Metadata")]
    public class Metadata
    {
        [XmlAttribute] public string GuidDocument { get; set; }
        [XmlAttribute] public MetadataType Type { get; set; }
        [XmlAttribute] public string Hash { get; set; }
        [XmlAttribute] public DateTime TimeStamp { get; set; }

        public XmlElement Document { get; set; }

        public MetadataMetadataApp MetadataApp { get; set; }

        [XmlElement("DocumentRef")]
        public MetadataDocumentRef[] DocumentRef { get; set; }
    }

    public class MetadataMetadataApp
    {
        [XmlAnyElement] public XmlElement[] Any { get; set; }
    }

    public enum MetadataDocumentRefAggregationType { Association, StrongAssociation }

    public enum MetadataDocumentRefApplicationType { Fiscal, WEB }

    /// <summary>
    /// Referencia de un documento a otro documento del almacén.
    /// </summary>
    public class MetadataDocumentRef
    {
        [XmlAttribute] public string Guid { get; set; }
        [XmlAttribute] public MetadataDocumentRefAggregationType AggregationType { get; set; }
        [XmlAttribute] public MetadataDocumentRefApplicationType ApplicationType { get; set; }
        [XmlAttribute] public string Comment { get; set; }
    }

    /// <summary>
    /// Tipo del cuerpo de un documento; los nombres en mayúsculas son también las extensiones de archivo aceptadas.
    /// </summary>
    public enum DocumentType
    {
        XML,
        PDF,
        TXT,
        ZIP,
        JPG,
        PNG,
        DOC,
        DOCX,
        XLS,
        XLSX,
        DOCMNT_ANOT,
        Metadata
    }

    /// <summary>
    /// Cuerpo de un documento del almacén.
    /// </summary>
    public class Document
    {
        public XmlElement Body { get; set; }
        [XmlAttribute] public bool Compressed { get; set; }
        [XmlAttribute] public DocumentType Type { get; set; }
        [XmlAttribute] public string Size { get; set; }
    }

    /// <summary>
    /// Valor de una aplicación de metadatos tal como se guarda: su tipo y su valor (texto, o el XML del objeto).
    /// </summary>
    [XmlRoot("App")]
    public class MetadataAppValue
    {
        [XmlAttribute] public MetadataAppType AppType { get; set; }
        [XmlText] public string Value { get; set; }
    }

    [XmlRoot("App")] public class ReferenceApp : MetadataAppValue { }
    [XmlRoot("App")] public class NotesApp : MetadataAppValue { }
    [XmlRoot("App")] public class UserResponsibleApp : MetadataAppValue { }
    [XmlRoot("App")] public class ProcessApp : MetadataAppValue { }

    /// <summary>
    /// Aplicación de metadatos que se agrega a un documento.
    /// </summary>
    public class MetadataAppParam
    {
        public MetadataAppType AppType { get; set; }

        public object ValueProperty { get; set; }

        public object Value
        {
            get { return new MetadataAppValue { AppType = AppType, Value = ValueProperty as string ?? Serializer.SerializeObject(ValueProperty) }; }
        }

        public Type TypeValue
        {
            get { return typeof(MetadataAppValue); }
        }
    }

    /// <summary>
    /// Clave y descripción de la retención de un comprobante de Retenciones.
    /// </summary>
    public class AdditionalRetenciones
    {
        public string ClaveDescripcion { get; set; }
    }

    public static class GuidHandler
    {
        public static Guid GetGuid(string value)
        {
            Guid guid;
            return Guid.TryParse(value, out guid) ? guid : Guid.Empty;
        }
    }
}
