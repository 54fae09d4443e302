/*
 * Maps each retention key to its description as a public instance field filled when the object is
 * created. Keys are two-digit strings from "01" to "25", and each maps to one Spanish description.
 */
using System.Collections.Generic;

namespace CFDStamp.Entities
{
    /// <summary>
    /// Claves de retención del catálogo del SAT (c_Retenciones) con su descripción.
    /// </summary>
    public class RetencionesDescripciones
    {
        /// <summary>
        /// Keys are zero-padded text, so looking up "1" instead of "01" finds nothing, and the
        /// indexer throws KeyNotFoundException on an unknown key. Every instance builds its own
        /// dictionary, so a change made through one object is not seen by another.
        /// </summary>
        public Dictionary<string, string> _descripciones = new Dictionary<string, string>
        {
            { "01", "Servicios profesionales" },
            { "02", "Regalías por derechos de autor" },
            { "03", "Autotransporte terrestre de carga" },
            { "04", "Servicios prestados por comisionistas" },
            { "05", "Arrendamiento" },
            { "06", "Enajenación de acciones" },
            { "07", "Enajenación de bienes objeto de la LIEPS, a través de mediadores, agentes, representantes, corredores, consignatarios o distribuidores" },
            { "08", "Enajenación de bienes inmuebles consignada en escritura pública" },
            { "09", "Enajenación de otros bienes, no consignada en escritura pública" },
            { "10", "Adquisición de desperdicios industriales" },
            { "11", "Adquisición de bienes consignada en escritura pública" },
            { "12", "Adquisición de otros bienes, no consignada en escritura pública" },
            { "13", "Otros retiros de AFORE" },
            { "14", "Dividendos o utilidades distribuidas" },
            { "15", "Remanente distribuible" },
            { "16", "Intereses" },
            { "17", "Arrendamiento en fideicomiso" },
            { "18", "Pagos realizados a favor de residentes en el extranjero" },
            { "19", "Enajenación de acciones u operaciones en bolsa de valores" },
            { "20", "Obtención de premios" },
            { "21", "Fideicomisos que no realizan actividades empresariales" },
            { "22", "Planes personales de retiro" },
            { "23", "Intereses reales deducibles por créditos hipotecarios" },
            { "24", "Operaciones Financieras Derivadas de Capital" },
            { "25", "Otro tipo de retenciones" }
        };
    }
}
