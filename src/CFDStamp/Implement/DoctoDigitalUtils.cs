/*
 * Records the result of a declaration stamping round trip in digital storage. ProcessDocument
 * loads a stored document and asks PSRDDInterface for the XML acknowledgment, the PDF
 * acknowledgment and the PDF declaration, using the document's certificate and signature. It
 * resolves a period description from a catalog file and passes everything to StampDocument.
 * StampDocument saves the three artifacts as new documents under fresh GUIDs, writes the seal,
 * status and extra metadata into the DoctoDigitalBase, and links the artifacts to the original
 * document. Each storage write checks the company's storage name and takes either a "Lucene" path
 * or a default path built on separate entity classes.
 */
namespace CFDStamp.Implement
{
    using System;
    using CFDStamp.DoctoDigital;
    using DigitalStorage;
    using DigitalStorage.Documents;
    using DSLCommon;
    using DSLCommon.Reindexer;
    using DSLCommon.semaphore;

    internal class DoctoDigitalUtils
    {

        /// <summary>
        /// Scope argument passed to StorageTypeList.getActualStorageName in every storage lookup
        /// below.
        /// </summary>
        private const string STR_COMPANY = "company";
        private const string STR_SESSION = "session";

        /// <summary>
        /// Stamps the document with a mock seal
        /// </summary>
        public static void StampDemoDocument(Guid dslGuid, Guid dslDocument, CFDStamp.DoctoDigital.DoctoDigitalBase doctoDigital)
        {
            // A fixed placeholder seal. The acknowledgment contents, both PDFs, the period and the
            // file name are passed as empty strings, so the demo goes through the full
            // StampDocument path with status Sellado.
            string mockSeal = @"<SelloDigital Version=""1.0"" Ejercicio=""2015"" Periodo=""01"" ERFC=""AAAA09090900A"" Estatus=""001"" FechaHorPres=""2015-01-01T12:00:00-06:00"" FechaHorSelloD=""2015-01-01T12:00:00-06:00"" NoCertificado=""00000000000000000000"" NumOperacion=""000-00-000000000"" NombreArch=""AAAA990901AA10001N01011500.xml"" Firma=""DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DE"" SelloD=""DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DE""/>";
            string safeXmlAcknowledgment = string.Empty;
            string safePdfAcknowledgment = string.Empty;
            string safePdfDpiva = string.Empty;
            string safePeriod = string.Empty;
            string safeFileName = string.Empty;

            MetadataEstatus _finalStatus = MetadataEstatus.Sellado;

            DoctoDigitalUtils.StampDocument(dslGuid, dslDocument, doctoDigital, mockSeal,
                        safeXmlAcknowledgment, safePdfAcknowledgment, safePdfDpiva,
                        "000-00-000000000", _finalStatus, safePeriod, safeFileName);

        }

        /// <summary>
        /// Saves the artifacts first so that their GUIDs exist before they are written into the
        /// additional metadata and the references. The sequence is XML acknowledgment, PDF
        /// acknowledgment, then PDF declaration. The finally block calls
        /// ProviderSemaphore.setValueProcess with the same company, process, document and storage
        /// key used by the check at the top. It runs whether the work succeeds or throws, including
        /// when that check itself throws.
        /// </summary>
        public static void StampDocument(Guid dslGuid, Guid dslDocument, CFDStamp.DoctoDigital.DoctoDigitalBase doctoDigital,
                string seal, string xmlAcknowledgment, string pdfAcknowledgment, string pdfDPIVA,
                string operationNum, MetadataEstatus FinalStatus, string periodDesc, string pFileName)
        {

            // Obtengo el tipo(filesystem | lucene | otros proveedores) de mecanismo de almacenamiento
            var companyStorage = string.Empty;
            // Read once, outside the try block, so that the finally block reuses the same storage
            // name as the semaphore check.
            companyStorage = StorageTypeList.getActualStorageName(dslGuid.ToString(), DoctoDigitalUtils.STR_COMPANY);

            try
            {
                // Lanza una excepción si ya hay un proceso relacionado
                ProviderSemaphore.canProcessProviderException(dslGuid.ToString(), ProviderProcess.PSRDD, dslDocument.ToString(), companyStorage);

                // One timestamp shared by the saved file names and the reference comments, so
                // every entry from one run carries the same text. It is concatenated using
                // DateTime's default string form.
                DateTime dateStarted = DateTime.Now;

                Guid xmlAcknowledgmentGuid = Guid.NewGuid();
                SaveXmlAcknowledgment(dslGuid, xmlAcknowledgmentGuid, xmlAcknowledgment, FinalStatus);

                Guid pdfAcknowledgmentGuid = Guid.NewGuid();
                SavePdfPSRDDProcess(dslGuid, pdfAcknowledgmentGuid, pdfAcknowledgment, "Acuse PDF " + dateStarted);

                Guid pdfDpivaGuid = Guid.NewGuid();
                SavePdfPSRDDProcess(dslGuid, pdfDpivaGuid, pdfDPIVA, "Declaracion PDF " + dateStarted);

                doctoDigital.InsertSeal(seal);
                doctoDigital.SetMetadataEstatus(FinalStatus);

                AdditionalDoctoDigital myAdditionalData = new AdditionalDoctoDigital
                {
                    EmisionDate = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                    PdfAcknowledgmentGuid = pdfAcknowledgmentGuid.ToString(),
                    XmlAcknowledgmentGuid = xmlAcknowledgmentGuid.ToString(),
                    OperationNum = operationNum,
                    PeriodDesc = periodDesc,
                    FileName = pFileName
                };

                doctoDigital.SetAdditionalMetadata(myAdditionalData);

                // The first three references link the original document to each saved artifact.
                // The fourth links the PDF acknowledgment to the XML acknowledgment.
                SetDocumentReference(dslGuid, dslDocument, pdfDpivaGuid, "Declaracion PDF " + dateStarted);
                SetDocumentReference(dslGuid, dslDocument, pdfAcknowledgmentGuid, "Acuse PDF. " + dateStarted);
                SetDocumentReference(dslGuid, dslDocument, xmlAcknowledgmentGuid, "Acuse XML. " + dateStarted);
                SetDocumentReference(dslGuid, pdfAcknowledgmentGuid, xmlAcknowledgmentGuid, "Acuse XML. " + dateStarted);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                ProviderSemaphore.setValueProcess(dslGuid.ToString(), ProviderProcess.PSRDD, dslDocument.ToString(), companyStorage);
            }
        }

        /// <summary>
        /// Returns the Status flag of the XML acknowledgment, or false if any step throws,
        /// including any step inside StampDocument. The contents are always fetched as DPIVA with
        /// the Fiscal session type. documentType and appType only shape the DoctoDigital that is
        /// built from those contents.
        /// </summary>
        public static bool ProcessDocument(Guid dslGuid, Guid documentGuid, MetadataType documentType, SaciEntities.Sessions.Type appType, string rfc, string operationNum)
        {
            bool retVal = false;

            try
            {
                MetadataEstatus FinalStatus;

                var xmlDocument = GetDocumentContents(dslGuid, documentGuid, MetadataType.DPIVA, SaciEntities.Sessions.Type.Fiscal, rfc);
                var doctoDigital = CFDStamp.DoctoDigital.DoctoDigitalFactory.CreateDoctoDigital(dslGuid, documentType, documentGuid, xmlDocument, appType, rfc);
                var retSignature = DoctoDigitalUtils.GetDocumentSignature(doctoDigital);

                var xmlAcknowledge = PSRDDInterface.GetXmlAcknowledge(operationNum, rfc, retSignature.certificate, retSignature.signature);

                retVal = xmlAcknowledge.Status;

                // Stamping continues in both branches, so a false return can still come with a
                // stored stamp. A false Status maps to SelladoTimbrado and a true Status maps to
                // Sellado.
                if (xmlAcknowledge.Status)
                {
                    FinalStatus = MetadataEstatus.Sellado;
                }
                else
                {
                    FinalStatus = MetadataEstatus.SelladoTimbrado;
                }

                string pSDSeal = xmlAcknowledge.DigitalSATSignature;
                string pSRDDResult = xmlAcknowledge.AckwnoledgeXML;

                // Both PDFs arrive as base64 text, and SavePdfPSRDDProcess stores that text as it
                // is.
                string retPdfAcuse = PSRDDInterface.GetPdfAcknowledge(operationNum, rfc, retSignature.certificate, retSignature.signature);

                string retDpiva = PSRDDInterface.getPDFDPIVA(operationNum, rfc, retSignature.certificate, retSignature.signature);

                // Becomes the period description. It is empty when the catalog lookup fails, and
                // the file name argument is passed as empty.
                var catalog = getCatalogsValue(xmlDocument);

                StampDocument(dslGuid, documentGuid, doctoDigital, pSDSeal, pSRDDResult, retPdfAcuse, retDpiva, operationNum, FinalStatus, catalog, "");



            }
            catch
            {
                retVal = false;
            }

            return retVal;
        }

        internal static string getCatalogsValue(string xmlDocument)
        {
            try
            {
                string _periodDPIVA = string.Empty;
                string _catalog = string.Empty;

                SaciReferences.ConfigurationServices.ConfigurationClient dt = new SaciReferences.ConfigurationServices.ConfigurationClient();
                System.Xml.XmlDocument _DPIVA = new System.Xml.XmlDocument();
                System.Xml.XmlDocument _xmlDocument = new System.Xml.XmlDocument();
                _xmlDocument.LoadXml(xmlDocument);
                string cataPath = (string)dt.GetValue("Fiscal", "AppSettings", "PathCatalogsDoctosDigitales");
                _DPIVA.Load(cataPath);
                _periodDPIVA = _xmlDocument.SelectSingleNode("/*[local-name()='DoctoDigital']/*[local-name()='TipoDoctoDigital']/*[local-name()='DPIVA']/@Periodo").Value;
                _catalog = _DPIVA.SelectSingleNode("/*[local-name()='Catalogs']/*[local-name()='PeriodDoctosDigitales']/*[local-name()='Period" + _periodDPIVA + "']/@value").Value;

                return _catalog;

            }
            catch
            {

            }

            return "";
        }


        /// <summary>
        /// The two branches store the link in opposite directions. The Lucene branch loads the
        /// metadata of referencedDocumentGuid and adds a reference pointing to baseDocumentGuid.
        /// The default branch sets a reference on baseDocumentGuid that points to
        /// referencedDocumentGuid. Every exception, including one from the index check, is
        /// discarded, so a failed link never stops StampDocument.
        /// </summary>
        public static void SetDocumentReference(Guid dslGuid, Guid baseDocumentGuid, Guid referencedDocumentGuid, string comment)
        {
            try
            {
                IndexDiccionary.canProcessIndexException(dslGuid.ToString(), (int)IndexDictionaryCatalogRegisterType.Document);

                string companyStorage = StorageTypeList.getActualStorageName(dslGuid.ToString(), DoctoDigitalUtils.STR_COMPANY);

                if (companyStorage.Equals("Lucene"))
                {
                    var metadataOfDocument = new DocumentMetaData(referencedDocumentGuid, dslGuid.ToString());

                    if (metadataOfDocument != null)
                    {
                        MetadataDocumentRef rightReference = new MetadataDocumentRef();
                        rightReference.AggregationType = MetadataDocumentRefAggregationType.Association;
                        rightReference.ApplicationType = MetadataDocumentRefApplicationType.Fiscal;
                        rightReference.Comment = comment;
                        rightReference.Guid = baseDocumentGuid.ToString();

                        // The reference is added between loading and saving the metadata, so this
                        // order of the three calls must be kept.
                        metadataOfDocument.GetMetadata();
                        metadataOfDocument.AddReference(rightReference);
                        metadataOfDocument.SetMetadata();
                    }
                }
                else
                {

                    global::DigitalStorage.DigitalStorage ds = new global::DigitalStorage.DigitalStorage();
                    MetadataDocumentRef rightReference = new MetadataDocumentRef();
                    rightReference.AggregationType = MetadataDocumentRefAggregationType.Association;
                    rightReference.ApplicationType = MetadataDocumentRefApplicationType.Fiscal;
                    rightReference.Comment = comment;
                    rightReference.Guid = referencedDocumentGuid.ToString();
                    ds.SetReferenceWOSession(dslGuid.ToString(), baseDocumentGuid.ToString(), rightReference, 0);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Pairs the certificate and signature read from one DoctoDigital; ProcessDocument passes
        /// both to each PSRDD request.
        /// </summary>
        public static SignatureInfo GetDocumentSignature(CFDStamp.DoctoDigital.DoctoDigitalBase doctoDigital)
        {
            return new SignatureInfo
            {
                certificate = doctoDigital.GetCertificate(),
                signature = doctoDigital.GetSignature()
            };
        }

        /// <summary>
        /// Reads the stored XML string, builds a DoctoDigital of the given type from it, and
        /// returns that object's GetContents() rather than the raw string. ProcessDocument and
        /// PSRDDInterface.UploadFile both call it with DPIVA.
        /// </summary>
        public static string GetDocumentContents(Guid dslGuid, Guid documentGuid, MetadataType documentType, SaciEntities.Sessions.Type appType, string rfc)
        {
            string jsonDocumento = string.Empty;
            var ds = new global::DigitalStorage.DigitalStorage();
            jsonDocumento = ds.GetXMLString(dslGuid.ToString(), documentGuid.ToString());
            var doctoDigital = CFDStamp.DoctoDigital.DoctoDigitalFactory.CreateDoctoDigital(dslGuid, documentType, documentGuid, jsonDocumento, appType, rfc);
            return (doctoDigital.GetContents());
        }

        /// <summary>
        /// contents is the base64 text from PSRDDInterface. Size is the UTF-8 byte count of that
        /// text, not the decoded PDF length; for example, a 3-byte PDF arrives as 4 base64
        /// characters and is stored with Size "4". fileName is written as application metadata of
        /// type OtraAplicacion, and exceptions propagate to StampDocument.
        /// </summary>
        public static void SavePdfPSRDDProcess(Guid dslGuid, Guid documentGuid, string contents, string fileName)
        {
            Document document = new Document();
            MetadataAppParam myMetaDataFileName = new MetadataAppParam();
            byte[] arrayByte = System.Text.Encoding.UTF8.GetBytes(contents);

            document.Body = Serializer.GetXMLElement(Serializer.SerializeObject(contents));
            document.Type = DocumentType.PDF;
            document.Size = arrayByte.Length.ToString();
            document.Compressed = false;

            // Obtengo el tipo(filesystem | lucene | otros proveedores) de mecanismo de almacenamiento
            string companyStorage = StorageTypeList.getActualStorageName(dslGuid.ToString(), DoctoDigitalUtils.STR_COMPANY);
            // The Lucene branch uses DigitalStorage.Documents.DocumentOther and SetMetadata(). The
            // default branch uses StorageBaseEntities.DocumentOther and SetMetadata with an empty
            // string.
            if (companyStorage.Equals("Lucene"))
            {
                var pdfPsrdd = new DocumentOther(dslGuid.ToString(), documentGuid, document);

                myMetaDataFileName.AppType = MetadataAppType.OtraAplicacion;
                myMetaDataFileName.ValueProperty = fileName;
                pdfPsrdd.SetMetadataApp(myMetaDataFileName);
                pdfPsrdd.SetMetadata();
            }
            else
            {
                // filesystem
                StorageBaseEntities.DocumentOther pdfPsrdd = new StorageBaseEntities.DocumentOther(dslGuid.ToString(), documentGuid, document);

                myMetaDataFileName.AppType = MetadataAppType.OtraAplicacion;
                myMetaDataFileName.ValueProperty = fileName;

                pdfPsrdd.SetMetadataApp(myMetaDataFileName);
                pdfPsrdd.SetMetadata("");
            }

        }

        /// <summary>
        /// contents must deserialize into AcusePACSRDD, and the instance created on the line above
        /// is replaced by the deserialized one. Both branches name the stored file after the new
        /// GUID plus ".xml". Both set the body, then the application metadata, then the status
        /// metadata with finalStatus.
        /// </summary>
        public static void SaveXmlAcknowledgment(Guid dslGuid, Guid documentGuid, string contents, MetadataEstatus finalStatus)
        {
            AcusePACSRDD acusePac = new AcusePACSRDD();
            MetadataAppParam myMetaDataFileName = new MetadataAppParam();
            acusePac = Serializer.DeserializeObject<AcusePACSRDD>(contents);

            // Obtengo el tipo(filesystem | lucene | otros proveedores) de mecanismo de almacenamiento
            string companyStorage = StorageTypeList.getActualStorageName(dslGuid.ToString(), DoctoDigitalUtils.STR_COMPANY);

            if (companyStorage.Equals("Lucene"))
            {
                var acusePAC = new DocumentAcuseDPIVA(dslGuid.ToString(), documentGuid, acusePac);

                myMetaDataFileName.AppType = MetadataAppType.OtraAplicacion;
                myMetaDataFileName.ValueProperty = documentGuid.ToString() + ".xml";

                acusePAC.SetDocumentBody();
                acusePAC.SetMetadataApp(myMetaDataFileName);
                acusePAC.SetMetadata(finalStatus, true);

            }
            else
            {
                // filesystem
                StorageBaseEntities.DocumentAcuseDPIVA acusePAC = new StorageBaseEntities.DocumentAcuseDPIVA(dslGuid.ToString(), documentGuid, acusePac);

                myMetaDataFileName.AppType = MetadataAppType.OtraAplicacion;
                myMetaDataFileName.ValueProperty = documentGuid.ToString() + ".xml";

                acusePAC.SetDocumentBody();
                acusePAC.SetMetadataApp(myMetaDataFileName);
                acusePAC.SetMetadata(finalStatus, true);
            }
        }

    }


}
