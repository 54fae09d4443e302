/*
 * Exercises FileUploadProvider end to end. Uploads are gzip-compressed in memory and paired with a
 * session whose GuidDSL names a fresh index. They then go through ValidateDocuments, a processing
 * step and SaveDocuments, in that order. Results are checked two ways: through the provider's
 * ListDocuments keyed by file name, and by deserializing every Metadata XML file written under
 * Storage/<index>. TestSettings limits configuration overrides, such as storage type or an
 * accepted validation code, to its using block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using CFDStamp.Implement;
using CFDStamp.Implement.Validation;
using CFDStamp.Utilities;
using DSLCommon;
using SaciEntities.Sessions.Etc;
using Xunit;

namespace CFDStamp.Tests
{
    public class FileUploadTests
    {
        static FileUploadTests()
        {
            // Data/ and Storage/ are relative paths, so the working directory is set to the test
            // output folder once, before any test in the class runs.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            // The certificate in Data/pac.cer is base64-encoded and handed to the storage client
            // once for the whole class.
            new SaciReferences.DigitalStorageServices.DigitalStorageClient().SetPublicCertificate(Convert.ToBase64String(File.ReadAllBytes("Data/pac.cer")));
        }

        internal static UploadDocument Upload(string name, byte[] content)
        {
            // The GZipStream must be disposed before ToArray so its last block reaches the
            // MemoryStream; disposing also closes ms, but ToArray still works on a closed
            // MemoryStream.
            MemoryStream ms = new MemoryStream();
            using (GZipStream gz = new GZipStream(ms, CompressionMode.Compress))
                gz.Write(content, 0, content.Length);
            return new UploadDocument { fileName = name, fileCompressed = ms.ToArray() };
        }

        internal static UploadDocument Upload(string name, string dataFile)
        {
            return Upload(name, File.ReadAllBytes(Path.Combine("Data", dataFile)));
        }

        internal static ObSession Session(string index)
        {
            // Sessions for the same index share GuidDSL, RFC and time zone; only the session Guid
            // is new on each call.
            return new ObSession { Guid = Guid.NewGuid().ToString(), ControlTagSaci = new ControlTagSaci { GuidDSL = index, Rfc = "BBB010101BBB", timeZone = "Central Standard Time (Mexico)" } };
        }

        internal static List<Metadata> Stored(string index)
        {
            // Reads every .xml file in the index folder as Metadata, so the list includes
            // validation-result entries as well as documents.
            return Directory.GetFiles(Path.Combine("Storage", index), "*.xml").Select(f => Serializer.DeserializeObject<Metadata>(File.ReadAllText(f))).ToList();
        }

        internal static string App(Metadata m, MetadataAppType type)
        {
            // Returns the text of the first app element whose AppType attribute equals the enum
            // name, or null when none matches; a null Any array is treated as empty.
            XmlElement app = (m.MetadataApp.Any ?? new XmlElement[0]).FirstOrDefault(a => a.GetAttribute("AppType") == type.ToString());
            return app == null ? null : app.InnerText;
        }

        [Theory]
        [InlineData("Lucene")]
        [InlineData("SQL")]
        public void UploadedBatchIsValidatedAndStored(string storageType)
        {
            // A new index per run keeps documents stored by the other theory case, or by earlier
            // runs, from being found as duplicates.
            string index = "upload-" + Guid.NewGuid().ToString("N");
            string cfdi = File.ReadAllText("Data/cfdi33.xml");
            // The ten uploads cover these cases: a valid CFDI 3.3, a PDF, a CFD, a retenciones
            // document, a certificate and key, an exact byte copy, the same CFDI with an addenda
            // (different bytes, same UUID), a CFDI cut to 400 characters, and a short byte array
            // that is not a valid gzip stream.
            var files = new List<UploadDocument>
            {
                Upload("factura.xml", "cfdi33.xml"),
                Upload("factura.pdf", Encoding.ASCII.GetBytes("%PDF-1.4 factura")),
                Upload("cfd.xml", "cfd22.xml"),
                Upload("retencion.xml", "retenciones.xml"),
                Upload("emisor.cer", "emisor.cer"),
                Upload("emisor.key", "emisor.key"),
                Upload("copia.xml", "cfdi33.xml"),
                Upload("mismo-uuid.xml", Encoding.UTF8.GetBytes(cfdi.Replace("</cfdi:Comprobante>", "<cfdi:Addenda><Nota>otra</Nota></cfdi:Addenda></cfdi:Comprobante>"))),
                Upload("roto.xml", Encoding.UTF8.GetBytes(cfdi.Substring(0, 400))),
                new UploadDocument { fileName = "dañado.xml", fileCompressed = new byte[] { 0x1f, 0x8b, 1, 2, 3 } }
            };
            string queue = Guid.NewGuid().ToString();

            using (new TestSettings("Default", storageType))
            {
                // The same queue id is later passed to ProgressProvider to read the progress this
                // run recorded.
                FileUploadProvider provider = new FileUploadProvider(files, Session(index), queue);
                // The reference and responsible values set here are expected later as the
                // ReferenceApp and ResponsibleUserApp apps on the stored CFDI.
                provider.setMetadataChargingProcess(new MetadataChargingProcess { Referencia = "REF-7", Observaciones = "", Responsable = "ana", Proceso = "" });
                provider.ValidateDocuments();
                provider.ProcessDocuments();
                provider.SaveDocuments();

                // File names are unique in this batch, so ToDictionary does not throw; the key
                // file is expected to be missing from the list.
                Dictionary<string, ValidationDocument> result = provider.ListDocuments.ToDictionary(d => d.FileName);
                List<Metadata> stored = Stored(index);
                // GuidDocument in each listed result is what links an uploaded file to its stored
                // metadata.
                Metadata factura = stored.Single(m => m.GuidDocument == result["factura.xml"].GuidDocument);

                Assert.Equal(MetadataType.CFDI, factura.Type);
                Assert.Equal("Sellado", App(factura, MetadataAppType.DocumentStatus));
                Assert.Equal("OK", App(factura, MetadataAppType.ValidationResult));
                Assert.Equal("factura.xml", App(factura, MetadataAppType.DocumentFilenameOrigin));
                Assert.Equal("REF-7", App(factura, MetadataAppType.ReferenceApp));
                Assert.Equal("ana", App(factura, MetadataAppType.ResponsibleUserApp));
                // Validation results are stored as separate metadata entries that point back to
                // the validated document through DocumentRef.
                Assert.Contains(stored, m => m.Type == MetadataType.ValidationResult && m.DocumentRef.Any(r => r.Guid == factura.GuidDocument));
                Metadata pdf = stored.Single(m => m.GuidDocument == result["factura.pdf"].GuidDocument);
                // The PDF is stored with exactly one reference, to the CFDI uploaded in the same
                // batch.
                Assert.Equal(factura.GuidDocument, pdf.DocumentRef.Single().Guid);
                Assert.Contains(stored, m => m.GuidDocument == result["cfd.xml"].GuidDocument && m.Type == MetadataType.CFD);
                Metadata retencion = stored.Single(m => m.GuidDocument == result["retencion.xml"].GuidDocument);
                Assert.Contains("14 Dividendos o utilidades distribuidas", App(retencion, MetadataAppType.AdditionalInfoRetentions));
                Assert.Contains(stored, m => m.GuidDocument == result["emisor.cer"].GuidDocument && m.Type == MetadataType.Certificate);
                Assert.False(result.ContainsKey("emisor.key"));

                // The identical copy is matched by hash and points at the first CFDI; the addenda
                // variant has different bytes, so it is matched by UUID instead.
                Assert.True(result["copia.xml"].Result.IsDuplicated);
                Assert.Equal("Hash", result["copia.xml"].Result.DuplicatedField);
                Assert.Equal(factura.GuidDocument, result["copia.xml"].Result.DuplicatedGuid);
                Assert.Equal("UUID", result["mismo-uuid.xml"].Result.DuplicatedField);
                Assert.False(result["roto.xml"].Result.IsValid);
                Assert.Equal(70, ProgressProvider.GetValue(queue).Percentage);
                // The stored count includes validation-result metadata next to the documents, so
                // it is not the number of accepted files.
                Assert.Equal(8, stored.Count);
                Assert.Contains(result["roto.xml"].Result.ValidationItemResult, i => i.codeValidation == "1.2" && i.validationResult == TypeValidationResult.Error);
                // The upload that cannot be decompressed yields exactly one validation item, and
                // its code is 99.
                Assert.Equal("99", result["dañado.xml"].Result.ValidationItemResult.Single().codeValidation);
            }
        }
        /// <summary>
        /// Runs validate, process and save in order with empty charging-process fields, and returns
        /// the provider so callers can read ListDocuments.
        /// </summary>
        private static FileUploadProvider Process(string index, params UploadDocument[] files)
        {
            FileUploadProvider provider = new FileUploadProvider(files.ToList(), Session(index), Guid.NewGuid().ToString());
            provider.setMetadataChargingProcess(new MetadataChargingProcess { Referencia = "", Observaciones = "", Responsable = "", Proceso = "" });
            provider.ValidateDocuments();
            provider.ProcessDocuments();
            provider.SaveDocuments();
            return provider;
        }

        [Fact]
        public void ExceptionSettingsAcceptAFailedCheckAndTheStoreFindsDuplicates()
        {
            string index = "upload-" + Guid.NewGuid().ToString("N");
            // Outside any settings override, this CFDI fails validation with these arguments.
            // Inside the override below, which names check 6.1, the same call passes and reports
            // that check as Success.
            FileUploadProvider refused = new FileUploadProvider(new List<UploadDocument> { Upload("factura.xml", "cfdi33.xml") }, Session(index), Guid.NewGuid().ToString());
            refused.ValidateDocuments(false, 1);
            Assert.False(refused.ListDocuments.Single().Result.IsValid);

            using (new TestSettings("6.1", "true"))
            {
                FileUploadProvider accepted = new FileUploadProvider(new List<UploadDocument> { Upload("factura.xml", "cfdi33.xml") }, Session(index), Guid.NewGuid().ToString());
                accepted.ValidateDocuments(false, 1);
                accepted.ProcessDocuments(1);
                accepted.SaveDocuments();
                ValidationDocument stored = accepted.ListDocuments.Single();
                Assert.True(stored.Result.IsValid);
                Assert.Equal(TypeValidationResult.Success, stored.Result.ValidationItemResult.Single(i => i.codeValidation == "6.1").validationResult);
                // With the failed check accepted, the stored status is Emitido rather than the
                // Sellado seen in the default run.
                Assert.Equal("Emitido", App(Stored(index).Single(m => m.GuidDocument == stored.GuidDocument), MetadataAppType.DocumentStatus));

                string withAddenda = File.ReadAllText("Data/cfdi33.xml").Replace("</cfdi:Comprobante>", "<cfdi:Addenda><Nota>otra</Nota></cfdi:Addenda></cfdi:Comprobante>");
                // Both files go through a later provider on the same index, so duplicates are
                // found in the store rather than within the batch, and both point to the document
                // saved above.
                Dictionary<string, ValidationDocument> again = Process(index, Upload("otra-vez.xml", "cfdi33.xml"), Upload("addenda.xml", Encoding.UTF8.GetBytes(withAddenda)))
                    .ListDocuments.ToDictionary(d => d.FileName);
                Assert.Equal("Hash", again["otra-vez.xml"].Result.DuplicatedField);
                Assert.Equal(stored.GuidDocument, again["otra-vez.xml"].Result.DuplicatedGuid);
                Assert.Equal("UUID", again["addenda.xml"].Result.DuplicatedField);
                Assert.Equal(stored.GuidDocument, again["addenda.xml"].Result.DuplicatedGuid);

                // Here both copies are in one batch. The copy points at the first one, gets no
                // code 99 item, and is not saved.
                Dictionary<string, ValidationDocument> batch = Process(index, Upload("retencion.xml", "retenciones.xml"), Upload("retencion-copia.xml", "retenciones.xml"))
                    .ListDocuments.ToDictionary(d => d.FileName);
                Assert.Equal(batch["retencion.xml"].GuidDocument, batch["retencion-copia.xml"].Result.DuplicatedGuid);
                Assert.DoesNotContain(batch["retencion-copia.xml"].Result.ValidationItemResult, i => i.codeValidation == "99");
                List<Metadata> inStore = Stored(index);
                // Exactly one stored entry carries the original's hash, which shows the in-batch
                // copy was not stored.
                Assert.Single(inStore, m => m.Hash == inStore.Single(r => r.GuidDocument == batch["retencion.xml"].GuidDocument).Hash);
            }

            // A new index keeps the documents stored above out of this SQL-backed run.
            string sqlIndex = "upload-" + Guid.NewGuid().ToString("N");
            using (new TestSettings("Default", "SQL"))
            {
                string guid = Process(sqlIndex, Upload("factura.xml", "cfdi33.xml")).ListDocuments.Single().GuidDocument;
                FileUploadProvider reupload = new FileUploadProvider(new List<UploadDocument> { Upload("otra-vez.xml", "cfdi33.xml") }, Session(sqlIndex), Guid.NewGuid().ToString());
                reupload.setMetadataChargingProcess(new MetadataChargingProcess { Referencia = "R-2", Observaciones = "", Responsable = "", Proceso = "P-2" });
                reupload.ValidateDocuments();
                reupload.ProcessDocuments();
                reupload.SaveDocuments();

                // Re-uploading the same CFDI with new Referencia and Proceso values updates the
                // existing document instead of storing another. The result message lists the
                // changed fields, and the stored copy carries the new values.
                Assert.Equal("Se actualizaron los datos de: Referencia, Proceso", reupload.ListDocuments.Single().MetaDataModifiedStrings);
                Metadata copy = Stored(sqlIndex).Single(m => m.GuidDocument == guid);
                Assert.Equal("P-2", App(copy, MetadataAppType.Process));
                Assert.Equal("R-2", App(copy, MetadataAppType.ReferenceApp));
            }
        }

        [Fact]
        public void SecondProcessingFormStoresOnceAndMarksTheStoredCopy()
        {
            string index = "upload-" + Guid.NewGuid().ToString("N");
            // ProcessComprobanteDocuments replaces ProcessDocuments here. The first provider
            // saves; the second only validates and processes, and Stored.Single confirms only one
            // copy exists.
            FileUploadProvider first = new FileUploadProvider(new List<UploadDocument> { Upload("factura.xml", "cfdi32.xml") }, Session(index), Guid.NewGuid().ToString());
            first.ValidateDocuments();
            first.ProcessComprobanteDocuments();
            first.SaveDocuments();
            FileUploadProvider second = new FileUploadProvider(new List<UploadDocument> { Upload("copia.xml", "cfdi32.xml") }, Session(index), Guid.NewGuid().ToString());
            second.ValidateDocuments();
            second.ProcessComprobanteDocuments();

            Metadata stored = Stored(index).Single();
            // This processing path records the status under InvoiceStatus, not DocumentStatus.
            Assert.Equal("Sellado", App(stored, MetadataAppType.InvoiceStatus));
            Assert.True(second.ListDocuments.Single().Result.IsDuplicated);
        }

        [Fact]
        public void MetadataUploadStoresAppsAndUpdatesTheDocumentFoundByItsKey()
        {
            string index = "upload-" + Guid.NewGuid().ToString("N");
            // The first batch stores a CFDI together with a ReferenceApp value. The second batch
            // carries no documents, only key lookups that add a NotesApp to whichever stored
            // document has that reference.
            var withDocument = new UploadDocumentMetadata
            {
                uploadDocument = Upload("factura.xml", "cfdi33.xml"),
                apps = new List<MetadataApps> { new MetadataApps { AppType = MetadataAppType.ReferenceApp, Value = "R-9" } }
            };
            var byKey = new UploadDocumentMetadata
            {
                keyField = "ReferenceApp", keyValue = "R-9",
                apps = new List<MetadataApps> { new MetadataApps { AppType = MetadataAppType.NotesApp, Value = "nota" } }
            };

            // No document has reference R-0, so this note must not land anywhere; the stored CFDI
            // keeps "nota".
            var unknownKey = new UploadDocumentMetadata
            {
                keyField = "ReferenceApp", keyValue = "R-0",
                apps = new List<MetadataApps> { new MetadataApps { AppType = MetadataAppType.NotesApp, Value = "de otro" } }
            };

            // The certificate and key go through the metadata path. The certificate validates, but
            // Stored.Single below shows neither is written to the store.
            var certificate = new UploadDocumentMetadata { uploadDocument = Upload("emisor.cer", "emisor.cer"), apps = new List<MetadataApps>() };
            var key = new UploadDocumentMetadata { uploadDocument = Upload("emisor.key", "emisor.key"), apps = new List<MetadataApps>() };

            List<ValidationDocument> validated = new List<ValidationDocument>();
            // The two batches run in order on the same index, so the second batch's key lookup
            // finds the document the first one saved.
            foreach (UploadDocumentMetadata[] uploads in new[] { new[] { withDocument, certificate, key }, new[] { byKey, unknownKey } })
            {
                FileUploadProvider provider = new FileUploadProvider(uploads.ToList(), Session(index), Guid.NewGuid().ToString());
                provider.ValidateDocumentsMetadata();
                provider.ProcessDocumentsMetadata();
                provider.SaveDocuments();
                validated.AddRange(provider.ListDocuments);
            }

            Metadata stored = Stored(index).Single();
            Assert.Equal(MetadataType.CFDI, stored.Type);
            Assert.Equal("R-9", App(stored, MetadataAppType.ReferenceApp));
            Assert.Equal("nota", App(stored, MetadataAppType.NotesApp));
            Assert.Equal("Sellado", App(stored, MetadataAppType.InvoiceStatus));
            Assert.True(validated.Single(d => d.FileName == "emisor.cer").Result.IsValid);
        }

        [Theory]
        [InlineData("Lucene")]
        [InlineData("SQL")]
        public void AttributeIsAddedToAStoredCfdi(string storageType)
        {
            string index = "upload-" + Guid.NewGuid().ToString("N");
            using (new TestSettings("Default", storageType))
            {
                string guid = Process(index, Upload("factura.xml", "cfdi33.xml")).ListDocuments.Single().GuidDocument;

                // The XPath picks the root Comprobante by local name whatever its namespace, and
                // Confirmacion="ABC12" is added to the stored document with this guid.
                updateXML update = new updateXML("/*[local-name()='Comprobante']", "ABC12", "Confirmacion", new Guid(guid), Session(index));

                // addAttribute reports failure through its return value, and its Exception text
                // becomes the assertion message.
                Assert.True(update.addAttribute(), update.Exception);
                Metadata stored = Stored(index).Single(m => m.GuidDocument == guid);
                Assert.Contains("Confirmacion=\"ABC12\"", stored.Document.OuterXml);
                // Adding the attribute leaves the document status at Sellado.
                Assert.Equal("Sellado", App(stored, MetadataAppType.DocumentStatus));
            }
        }
    }
}
