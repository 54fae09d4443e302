using System.Collections.Generic;

namespace CFDStamp.Implement
{
    /// <summary>
    /// Archivo subido (contenido comprimido con GZip, o sin comprimir) con su nombre y su guid opcional.
    /// </summary>
    public class UploadDocument
    {
        public string fileName { get; set; }
        public string guidDocument { get; set; }
        public byte[] fileCompressed { get; set; }
    }

    /// <summary>
    /// Archivo subido con las aplicaciones de metadatos que se le asignan y el campo que lo identifica.
    /// </summary>
    public class UploadDocumentMetadata
    {
        public UploadDocument uploadDocument { get; set; }
        public List<DSLCommon.MetadataApps> apps { get; set; }
        public string keyField { get; set; }
        public string keyValue { get; set; }
    }

    /// <summary>
    /// Datos del proceso de carga que se registran en los documentos.
    /// </summary>
    public class MetadataChargingProcess
    {
        public string Responsable { get; set; }
        public string Proceso { get; set; }
        public string Referencia { get; set; }
        public string Observaciones { get; set; }
    }
}
