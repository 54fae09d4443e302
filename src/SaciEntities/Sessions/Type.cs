namespace SaciEntities.Sessions
{
    /// <summary>
    /// Aplicación que abrió la sesión.
    /// </summary>
    public enum Type
    {
        Fiscal,
        MTXelsior4,
        NominasOnLine,
        INTERNAL
    }
}
