namespace SaciEntities.Sessions.Etc
{
    /// <summary>
    /// Datos de la empresa de una sesión: su índice en el almacén (GuidDSL), su RFC y su huso horario.
    /// </summary>
    public class ControlTagSaci
    {
        public string GuidDSL { get; set; }
        public string Rfc { get; set; }
        public string timeZone { get; set; }
    }

    /// <summary>
    /// Sesión de un usuario en una empresa.
    /// </summary>
    public class ObSession
    {
        public string Guid { get; set; }
        public ControlTagSaci ControlTagSaci { get; set; }
    }
}
