namespace CFDStamp.Utilities
{
    /// <summary>
    /// Estado de una cola de carga.
    /// </summary>
    public enum StatusQueue
    {
        Working,
        Finished,
        Error
    }
}
