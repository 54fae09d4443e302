namespace CFDStamp.Entities
{
    /// <summary>
    /// Registro de la lista de folios CFD aprobados por el SAT.
    /// </summary>
    public class RecordFolioCFD
    {
        public string RFC { get; set; }
        public string Serie { get; set; }
        public int AnoAprobacion { get; set; }
        public int NoAprobacion { get; set; }
        public int FolioInicial { get; set; }
        public int FolioFinal { get; set; }
    }
}
