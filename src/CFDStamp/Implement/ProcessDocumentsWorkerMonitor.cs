using System;
using System.Collections.Generic;
using SaciReferences.ConfigurationServices;
using System.ServiceModel;

namespace CFDStamp.Implement
{
  /// <summary>
  /// Esta clase permitirá controlar la cantidad de operaciones a procesos simultáneamente mediante hilos
  /// </summary>
  public class ProcessDocumentsWorkerMonitor
  {
    /// <summary>
    /// Lista de workers
    /// </summary>
    static private List<ProcessDocumentsWorker> ListWorkers = new List<ProcessDocumentsWorker>();

    /// <summary>
    /// Variables globales que indicarán las variables de control
    /// </summary>
    static private int simultaneousStreamsUpload;
    /// <summary>
    /// Number of slots currently taken for each direction. Both counters are changed only under
    /// lockStreams.
    /// </summary>
    static private int simultaneousStreamsDownload;

    /// <summary>
    /// Objeto de sincronización para los contadores de operaciones simultáneas
    /// </summary>
    static private readonly Object lockStreams = new Object();

    /// <summary>
    /// Variables de constantes que nos indicarán los límites máximos de operaciones simultáneas
    /// </summary>
    private const int SIMULTANEOUSSTREAMS_MIN = 0;
    /// <summary>
    /// Zero means the limit is not loaded yet. LoadConfig reads configuration while either limit is
    /// still 0.
    /// </summary>
    static private int SIMULTANEOUSSTREAMSUPLOAD_MAX = 0;
    static private int SIMULTANEOUSSTREAMSDOWNLOAD_MAX = 0;

    /// <summary>
    /// Método que carga la configuración de solicitar uso de hilos
    /// </summary>
    public static void LoadConfig()
    {
      // A configured 0 passes TryParse and stays 0. Configuration is then read again on each call,
      // and no slot of that kind is ever granted.
      if (ProcessDocumentsWorkerMonitor.SIMULTANEOUSSTREAMSUPLOAD_MAX == 0 || ProcessDocumentsWorkerMonitor.SIMULTANEOUSSTREAMSDOWNLOAD_MAX == 0)
      {
        ConfigurationClient config = new ConfigurationClient();
        try
        {
          config = new ConfigurationClient();
          string simultaneousStreamsUpl = (string)config.GetValue("DigitalStorage", "AppSettings", "SimultaneousStreamUpload");
          string simultaneousStreamsDown = (string)config.GetValue("DigitalStorage", "AppSettings", "SimultaneousStreamDownload");
          // TryParse writes 0 when it fails, which is why explicit defaults of 6 for upload and 10
          // for download follow.
          if (!int.TryParse(simultaneousStreamsUpl, out ProcessDocumentsWorkerMonitor.SIMULTANEOUSSTREAMSUPLOAD_MAX))
          {
            ProcessDocumentsWorkerMonitor.SIMULTANEOUSSTREAMSUPLOAD_MAX = 6;
          }
          if (!int.TryParse(simultaneousStreamsDown, out ProcessDocumentsWorkerMonitor.SIMULTANEOUSSTREAMSDOWNLOAD_MAX))
          {
            ProcessDocumentsWorkerMonitor.SIMULTANEOUSSTREAMSDOWNLOAD_MAX = 10;
          }

          config.Close();
        }
        catch (Exception)
        {
          // A limit already parsed before the failure is kept. Only limits still at 0 receive the
          // default.
          if (ProcessDocumentsWorkerMonitor.SIMULTANEOUSSTREAMSUPLOAD_MAX == 0)
          {
            ProcessDocumentsWorkerMonitor.SIMULTANEOUSSTREAMSUPLOAD_MAX = 6;
          }
          if (ProcessDocumentsWorkerMonitor.SIMULTANEOUSSTREAMSDOWNLOAD_MAX == 0)
          {
            ProcessDocumentsWorkerMonitor.SIMULTANEOUSSTREAMSDOWNLOAD_MAX = 10;
          }

          // After a failure the client is aborted instead of closed.
          config.Abort();
        }
      }
    }

    /// <summary>
    /// Entra aqui cuando se quiere cargar un hilo de operación para subir un archivo a repositorio (Escritura a repositorio)
    /// </summary>
    /// <returns>True si se tiene acceso a cargar un hilo de operación | False si no se tiene acceso a cargar un hilo de operación</returns>
    public static Boolean LoadStreamUpload()
    {
      lock (lockStreams)
      {
        // This does not wait: false means the limit is reached. Each true result must be matched
        // by one ReleaseStreamUpload, or the slot stays taken.
        if (simultaneousStreamsUpload < SIMULTANEOUSSTREAMSUPLOAD_MAX)
        {
          simultaneousStreamsUpload++;
          return true;
        }

        return false;
      }
    }

    /// <summary>
    /// Sale de aqui cuando se quiere liberar un hilo de operación
    /// </summary>
    public static void ReleaseStreamUpload()
    {
      lock (lockStreams)
      {
        // The counter never drops below zero, so an extra release is ignored.
        if (simultaneousStreamsUpload > 0)
        {
          simultaneousStreamsUpload--;
        }
      }
    }

    /// <summary>
    /// Entra aqui cuando se quiere cargar un hilo de operación para bajar un archivo a repositorio (Lectura a repositorio)
    /// </summary>
    /// <returns>True si se tiene acceso a cargar un hilo de operación | False si no se tiene acceso a cargar un hilo de operación</returns>
    public static Boolean LoadStreamDownload()
    {
      lock (lockStreams)
      {
        // Download slots are counted separately from upload slots, against their own limit.
        if (simultaneousStreamsDownload < SIMULTANEOUSSTREAMSDOWNLOAD_MAX)
        {
          simultaneousStreamsDownload++;
          return true;
        }

        return false;
      }
    }

    /// <summary>
    /// Sale de aqui cuando se quiere liberar un hilo de operación
    /// </summary>
    public static void ReleaseStreamDownload()
    {
      lock (lockStreams)
      {
        // The counter never drops below zero, so an extra release is ignored.
        if (simultaneousStreamsDownload > 0)
        {
          simultaneousStreamsDownload--;
        }
      }
    }

    /// <summary>
    /// Cuando se force la escritura|lectura a repositorio, se utilizará este método para 
    /// generar un hilo en el background para ejecutar unos métodos en background para limpiar
    /// los sitemas operativos
    /// </summary>
    public static void RelateSessionWorker()
    {
      // The limits are loaded first, so later slot requests compare against real values and not 0.
      ProcessDocumentsWorkerMonitor.LoadConfig();
      lock (ListWorkers)
      {
        // At most one worker for "CONTABILIDAD" is kept in the list.
        if (!ListWorkers.Exists(
          worker => worker.application == "CONTABILIDAD"))
        {
          ListWorkers.Add(new ProcessDocumentsWorker("CONTABILIDAD"));
        }
      }
    }

    /// <summary>
    /// Método que funcionará como Callback
    /// </summary>
    /// <param name="worker">Worker que controlo la operación</param>
    public static void DeleteWorkerFromList(Object worker)
    {
      // The parameter is typed as Object to fit a callback signature. Passing anything other than
      // a ProcessDocumentsWorker makes the cast throw.
      lock (ListWorkers)
      {
        ListWorkers.Remove((ProcessDocumentsWorker)worker);
      }
    }
  }
}
