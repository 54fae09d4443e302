/*
 * Drives the queue worker against the PostgreSQL TblQueue table, whose connection string comes
 * from the configuration service. Rows are inserted with raw SQL, the monitor loads its
 * configuration and hands rows to workers, and the tests poll rows until their Estado changes.
 * Upload and download slots are counted by taking every free slot and giving them all back. One
 * test calls the worker's private ProcessError through reflection, and the last one stamps a
 * digital document in demo mode and checks the stored acknowledgments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using CFDStamp.DoctoDigital;
using CFDStamp.Implement;
using DigitalStorage.Documents;
using DSLCommon;
using Npgsql;
using SaciReferences.ConfigurationServices;
using Xunit;

namespace CFDStamp.Tests
{
    public class QueueWorkerTests
    {
        static QueueWorkerTests()
        {
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
        }

        private static void Sql(string sql)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(new ConfigurationClient().GetValue("CFDStamp", "AppSettings", "QueueConnectionString")))
            {
                connection.Open();
                using (NpgsqlCommand command = new NpgsqlCommand(sql, connection))
                    command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// bandProceso and tipoDocto are spliced in unquoted so callers can pass NULL; every row
        /// gets a new IdEmpresa and fixed values in the other columns.
        /// </summary>
        private static void Insert(string id, string estado, string bandProceso = "0", string tipoDocto = "1")
        {
            Sql("INSERT INTO \"TblQueue\" (\"IdDocAPP\", \"Estado\", \"BandProceso\", \"HashDocto\", \"RFC\", \"TipoDoctoPSRDD\", \"NumSerie\", \"SitCodigo\", \"ActCodigo\", \"IdEmpresa\", \"Prioridad\") "
                + "VALUES ('" + id + "', '" + estado + "', " + bandProceso + ", 'hash', 'AAA010101AAA', " + tipoDocto + ", 'SERIE-1', 'SITIO-1', 'ACT-1', '" + Guid.NewGuid() + "', 1)");
        }

        /// <summary>
        /// Counts free slots by loading until load returns false, then releasing the same number,
        /// so the pool ends where it started. Example: with six free upload slots, load succeeds
        /// six times, the count is 6, and six releases follow.
        /// </summary>
        private static int FreeStreams(Func<bool> load, Action release)
        {
            int streams = 0;
            while (load())
                streams++;
            for (int i = 0; i < streams; i++)
                release();
            return streams;
        }

        private static TblQueue Row(string id)
        {
            TblQueue filter = new TblQueue();
            filter.IdDocAPP.Valor = id;
            // Only IdDocAPP is set in the filter; Single fails if the id matches no row or several
            // rows.
            return (TblQueue)new BDSession(new TblQueue(), "TEST").ConsultaList(filter, new TblQueue()).Single();
        }

        private static bool WaitFor(Func<bool> condition, int seconds)
        {
            // Polls every 200 ms, so seconds*5 tries cover roughly the given time; one last check
            // decides the result once the loop ends.
            for (int i = 0; i < seconds * 5 && !condition(); i++)
                Thread.Sleep(200);
            return condition();
        }

        [Fact]
        public void WorkerMovesQueueRowsThroughTheBrokerThatRefusesTheLicence()
        {
            // Empties the whole table so the monitor only sees the rows inserted here.
            Sql("DELETE FROM \"TblQueue\"");
            string toValidate = Guid.NewGuid().ToString(), toRetry = Guid.NewGuid().ToString(), done = Guid.NewGuid().ToString(), failed = Guid.NewGuid().ToString();
            Insert(toValidate, "0");
            Insert(toRetry, "5");
            Insert(done, "101", "1");
            Insert(failed, "4");
            string withoutType = Guid.NewGuid().ToString(), withoutOperation = Guid.NewGuid().ToString(), toDownload = Guid.NewGuid().ToString();
            Insert(withoutType, "0", tipoDocto: "NULL");
            Insert(withoutOperation, "1");
            Insert(toDownload, "3");

            ProcessDocumentsWorkerMonitor.LoadConfig();
            // Six upload slots are free before the workers start; all download slots are then
            // taken and held, so rows that need a download must wait.
            Assert.Equal(6, FreeStreams(ProcessDocumentsWorkerMonitor.LoadStreamUpload, ProcessDocumentsWorkerMonitor.ReleaseStreamUpload));
            int downloads = 0;
            while (ProcessDocumentsWorkerMonitor.LoadStreamDownload())
                downloads++;

            // Rows are handed to workers and change state asynchronously, which is why every check
            // below polls.
            ProcessDocumentsWorkerMonitor.RelateSessionWorker();

            Assert.True(WaitFor(() => Row(toRetry).Estado.Valor == "0", 20));
            Assert.True(WaitFor(() => Row(toValidate).Estado.Valor == "4", 20));
            Assert.True(WaitFor(() => Row(withoutType).Estado.Valor == "4" && Row(withoutOperation).Estado.Valor == "4", 20));
            // The row inserted in state 1 ends in state 4 with code 100.
            Assert.Equal("100", Row(withoutOperation).CodError.Valor);
            // Un renglón que no tomó lugar de descarga no libera el de otro.
            Assert.False(ProcessDocumentsWorkerMonitor.LoadStreamDownload());
            // Releasing the held slots lets the waiting rows continue; afterwards both pools are
            // back at 6 upload and 10 download slots.
            for (int i = 0; i < downloads; i++)
                ProcessDocumentsWorkerMonitor.ReleaseStreamDownload();
            Assert.True(WaitFor(() => Row(toDownload).Estado.Valor == "4" && Row(toRetry).Estado.Valor == "4", 30));
            Assert.True(WaitFor(() => FreeStreams(ProcessDocumentsWorkerMonitor.LoadStreamUpload, ProcessDocumentsWorkerMonitor.ReleaseStreamUpload) == 6
                && FreeStreams(ProcessDocumentsWorkerMonitor.LoadStreamDownload, ProcessDocumentsWorkerMonitor.ReleaseStreamDownload) == 10, 5));
            TblQueue refused = Row(toValidate);
            // The validated row ends with code 1401 and a licence message and is flagged
            // processed, as are the rows that started in states 101 and 4.
            Assert.Equal("1401", refused.CodError.Valor);
            Assert.Contains("licencia", refused.DescError.Valor);
            Assert.Equal("1", refused.BandProceso.Valor);
            Assert.Equal("1", Row(done).BandProceso.Valor);
            Assert.Equal("1", Row(failed).BandProceso.Valor);
        }

        [Fact]
        public void SessionUpdatesOnlyTheFilteredRowsAndReconnectionErrorsRequeue()
        {
            // Deletes only rows in states 7 and 8, leaving other tests' rows alone.
            Sql("DELETE FROM \"TblQueue\" WHERE \"Estado\" IN ('7', '8')");
            string first = Guid.NewGuid().ToString(), second = Guid.NewGuid().ToString();
            Insert(first, "7", "1");
            Insert(second, "8", "1");
            BDSession session = new BDSession(new TblQueue(), "TEST");

            TblQueue values = new TblQueue();
            values.CodError.Valor = "12";
            values.Prioridad.Valor = "3";
            TblQueue filter = new TblQueue();
            filter.Estado.Valor = "7";
            // Only the values given, CodError and Prioridad, are written, and only to rows
            // matching the filter, so the state 8 row keeps a null CodError.
            session.ActualizaRegistro(values, filter);

            Assert.Equal("12", Row(first).CodError.Valor);
            Assert.Equal("3", Row(first).Prioridad.Valor);
            Assert.Null(Row(second).CodError.Valor);
            TblQueue byState = new TblQueue();
            byState.Estado.Valor = "8";
            Assert.Equal(second, ((TblQueue)session.ConsultaList(new TblQueue(), byState).Single()).IdDocAPP.Valor);

            // A worker without its task, to apply the error rules to a row.
            object worker = FormatterServices.GetUninitializedObject(typeof(ProcessDocumentsWorker));
            // GetUninitializedObject skips the constructor, so no worker task starts; dbManager is
            // the only field set, and ProcessError writes the row through it.
            typeof(ProcessDocumentsWorker).GetField("dbManager", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(worker, session);
            MethodInfo processError = typeof(ProcessDocumentsWorker).GetMethod("ProcessError", BindingFlags.NonPublic | BindingFlags.Instance);
            processError.Invoke(worker, new object[] { worker, Row(first), first, 603, "El servicio no respondió" });
            // Code 603 requeues the row, setting state and band back to 0; code 1401 with a URI
            // message ends the row in state 4 with code 2111.
            processError.Invoke(worker, new object[] { worker, Row(second), second, 1401, "Error en la URI del servicio" });

            Assert.Equal("0", Row(first).Estado.Valor);
            Assert.Equal("0", Row(first).BandProceso.Valor);
            Assert.Equal("4", Row(second).Estado.Valor);
            Assert.Equal("2111", Row(second).CodError.Valor);
        }

        [Fact]
        public void DemoStampSealsTheDigitalDocumentAndStoresItsAcknowledgments()
        {
            Guid dsl = Guid.NewGuid();
            string xml = "<dd:DoctoDigital xmlns:dd=\"http://www.sat.gob.mx/esquemas/DoctoDigital/1\" Version=\"1.0\" FechaDocto=\"2017-06-01T10:00:00\" Cert=\"CERT\" Firma=\"FIRMA\">"
                + "<dd:Emisor ERFC=\"AAA010101AAA\"/><dd:TipoDoctoDigital><dd:DPIVA Periodo=\"05\" Ejercicio=\"2017\"/></dd:TipoDoctoDigital></dd:DoctoDigital>";
            // The DPIVA document, which already carries Cert and Firma, is stored as a comprobante
            // under a new guid in index dsl.
            DocumentComprobante stored = new DocumentComprobante(dsl.ToString(), Guid.NewGuid(), xml);
            stored.SetDocumentBody();
            stored.SetMetadata();

            string contents = DoctoDigitalUtils.GetDocumentContents(dsl, stored.GuidDocument, MetadataType.DPIVA, SaciEntities.Sessions.Type.Fiscal, "AAA010101AAA");
            DoctoDigitalBase docto = DoctoDigitalFactory.CreateDoctoDigital(dsl, MetadataType.DPIVA, stored.GuidDocument, contents, SaciEntities.Sessions.Type.Fiscal, "AAA010101AAA");
            DoctoDigitalUtils.StampDemoDocument(dsl, stored.GuidDocument, docto);

            // getCatalogsValue turns Periodo 05 into the month name Mayo.
            Assert.Equal("Mayo", DoctoDigitalUtils.getCatalogsValue(contents));
            Assert.Equal("FIRMA", DoctoDigitalUtils.GetDocumentSignature(docto).signature);
            Metadata sealed_ = new DocumentMetaData(stored.GuidDocument, dsl.ToString()).GetMetadata();
            Assert.Contains("NumOperacion=\"000-00-000000000\"", sealed_.Document.OuterXml);
            Assert.Equal("Sellado", FileUploadTests.App(sealed_, MetadataAppType.Status));
            Assert.Contains("<OperationNum>000-00-000000000</OperationNum>", FileUploadTests.App(sealed_, MetadataAppType.OtraAplicacion));
            List<Metadata> all = FileUploadTests.Stored(dsl.ToString());
            // The index ends with four entries: the document and the three that the demo stamp
            // stores with references to it.
            Assert.Equal(4, all.Count);
            Assert.Equal(3, all.Count(m => m.DocumentRef != null && m.DocumentRef.Any(r => r.Guid == stored.GuidDocument.ToString())));
        }
    }
}
