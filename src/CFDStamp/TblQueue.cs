/*
 * Describes a queue table's columns as public DefCampo fields, one per column. Each is built from
 * a type name, a length, two flags and a trailing zero. As instance initializers, each TblQueue
 * object gets its own set. The int and datetime columns pass length 0, while the nvarchar lengths
 * range from 10 to 4000.
 */
namespace CFDStamp
{
    public class TblQueue : TblBase
    {
        /// <summary>
        /// Only this field passes false then true as its two flags; every field from Estado to
        /// StatusAck passes true then false.
        /// </summary>
        public DefCampo IdDocAPP = new DefCampo("nvarchar", 36, false, true, 0);
        public DefCampo IdDocPSRDD = new DefCampo("nvarchar", 36, true, false, 0);
        public DefCampo Estado = new DefCampo("nvarchar", 20, true, false, 0);
        public DefCampo APPComentario = new DefCampo("nvarchar", 50, true, false, 0);
        public DefCampo LlaveAPP = new DefCampo("nvarchar", 50, true, false, 0);
        public DefCampo FechaPeticion = new DefCampo("datetime", 0, true, false, 0);
        public DefCampo BandProceso = new DefCampo("int", 0, true, false, 0);
        public DefCampo HashDocto = new DefCampo("nvarchar", 50, true, false, 0);
        public DefCampo TipoDoctoPSRDD = new DefCampo("int", 0, true, false, 0);
        public DefCampo RFC = new DefCampo("nvarchar", 15, true, false, 0);
        public DefCampo TipoDoctoADD = new DefCampo("int", 0, true, false, 0);
        public DefCampo NoOperacion = new DefCampo("nvarchar", 36, true, false, 0);
        public DefCampo CodError = new DefCampo("nvarchar", 10, true, false, 0);
        public DefCampo DescError = new DefCampo("nvarchar", 4000, true, false, 0);
        public DefCampo TipoError = new DefCampo("int", 0, true, false, 0);
        public DefCampo TipoAplication = new DefCampo("int", 0, true, false, 0);
        public DefCampo VerCodigo = new DefCampo("nvarchar", 36, true, false, 0);
        public DefCampo NumSerie = new DefCampo("nvarchar", 36, true, false, 0);
        public DefCampo ActCodigo = new DefCampo("nvarchar", 36, true, false, 0);
        public DefCampo SitCodigo = new DefCampo("nvarchar", 36, true, false, 0);
        public DefCampo FileName = new DefCampo("nvarchar", 36, true, false, 0);
        public DefCampo StatusAck = new DefCampo("int", 0, true, false, 0);
        /// <summary>
        /// IdEmpresa and Prioridad pass false for both flags.
        /// </summary>
        public DefCampo IdEmpresa = new DefCampo("nvarchar", 36, false, false, 0);
        public DefCampo Prioridad = new DefCampo("int", 0, false, false, 0);


        /// <summary>
        /// The field initializers above run before this empty body does.
        /// </summary>
        public TblQueue()
        {

        }


    }
}
