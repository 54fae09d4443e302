using System.Collections.Generic;
using System.Linq;

namespace DSLCommon.semaphore
{
    public enum ProviderProcess { StampGetDocuments, PSRDD }

    /// <summary>
    /// Procesos en curso por empresa y documento, para que un documento no se procese dos veces a la vez.
    /// </summary>
    public static class ProviderSemaphore
    {
        internal static readonly HashSet<string> Running = new HashSet<string>();

        internal static string Key(string dslGuid, ProviderProcess process) { return dslGuid + "|" + process + "|"; }

        /// <summary>
        /// Registra el proceso del documento; lanza una excepción si ya está en curso.
        /// </summary>
        public static void canProcessProviderException(string dslGuid, ProviderProcess process, string documentGuid, string storageName)
        {
            lock (Running)
                if (!Running.Add(Key(dslGuid, process) + documentGuid))
                    throw new ExceptionDSL("El documento " + documentGuid + " ya está en proceso.", "12210");
        }

        /// <summary>
        /// Termina el proceso del documento.
        /// </summary>
        public static void setValueProcess(string dslGuid, ProviderProcess process, string documentGuid, string storageName)
        {
            lock (Running)
                Running.Remove(Key(dslGuid, process) + documentGuid);
        }
    }

    public static class ProviderLock
    {
        /// <summary>
        /// Si la empresa no tiene otro documento en el proceso indicado.
        /// </summary>
        public static bool canProcessExclusive(string companyGuid, ProviderProcess process)
        {
            lock (ProviderSemaphore.Running)
                return !ProviderSemaphore.Running.Any(k => k.StartsWith(ProviderSemaphore.Key(companyGuid, process)));
        }
    }
}
