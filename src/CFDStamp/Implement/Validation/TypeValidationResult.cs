namespace CFDStamp.Implement.Validation
{
    /// <summary>
    /// Resultado de una validación.
    /// </summary>
    public enum TypeValidationResult
    {
        OK,
        Error,
        Warning,
        Success
    }
}
