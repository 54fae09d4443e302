/*
 * Tests sealing and stamping of fiscal documents. A certificate with its private key and an
 * unsealed document body are both stored in a fresh index. FiscalDocumentFactory, or a concrete
 * document class, then loads them, issues with the key password and optionally stamps. Seals are
 * checked by recomputing them over the document's original string with the certificate from
 * SigningTests, and stored bodies are read back from metadata to confirm what was saved.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using CFDStamp.Implement;
using CFDStamp.Interface;
using DigitalStorage;
using DigitalStorage.Documents;
using DSLCommon;
using SaciEntities.Sessions.Etc;
using Stamping.BusinessLayer;
using Xunit;

namespace CFDStamp.Tests
{
    public class FiscalDocumentsTests
    {
        private const string Rfc = "AAA010101AAA";

        static FiscalDocumentsTests()
        {
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
        }

        /// <summary>
        /// The time zone is left empty, unlike the sessions in the upload tests.
        /// </summary>
        internal static ControlTagSaci Tag(string index) { return new ControlTagSaci { GuidDSL = index, Rfc = Rfc, timeZone = "" }; }

        /// <summary>The emisor's CSD and key, stored in the index.</summary>
        internal static Guid StoreCertificate(string index)
        {
            Guid guid = Guid.NewGuid();
            // The public and private parts are stored base64-encoded under a new guid, which the
            // tests pass as the certificate id when creating documents.
            new DocumentCertificate(index, guid, Rfc, new Certificado
            {
                LlavePublica = Convert.ToBase64String(SigningTests.Cer),
                LlavePrivada = Convert.ToBase64String(File.ReadAllBytes(SigningTests.KeyFile))
            }).SetMetadata();
            return guid;
        }

        internal static string Unsealed(string file)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine("Data", file));
            // Removes the seal, certificate and certificate-number attributes in both spellings,
            // so one helper serves CFD/CFDI and Retenciones files; removing an attribute that is
            // not there does nothing.
            foreach (string name in new[] { "sello", "certificado", "noCertificado", "Sello", "Cert", "NumCert" })
                doc.DocumentElement.RemoveAttribute(name);
            // Drops the first direct Complemento child, if there is one, leaving a body that can
            // be issued again.
            XmlNode complemento = doc.DocumentElement.ChildNodes.Cast<XmlNode>().FirstOrDefault(n => n.LocalName == "Complemento");
            if (complemento != null)
                doc.DocumentElement.RemoveChild(complemento);
            return doc.DocumentElement.OuterXml;
        }


        internal static Guid Store<T>(DocumentFiscal<T> document) where T : class
        {
            // The body has to be set before the metadata is written; the factory later loads the
            // document by the returned GuidDocument.
            document.SetDocumentBody();
            document.SetMetadata();
            return document.GuidDocument;
        }

        internal static XmlElement StoredBody(string index, Guid guid)
        {
            DocumentMetaData stored = new DocumentMetaData(guid, index);
            Metadata metadata = stored.GetMetadata();
            // Stored metadata wraps the body in a Document; the body is cast to XmlElement so
            // attributes can be read.
            return (XmlElement)Serializer.DeserializeObject<Document>(metadata.Document.OuterXml).Body;
        }

        private static void Save(IFiscalDocument document)
        {
            ((dynamic)document).SetDocumentBody();
            ((MetadataDocument)document).SetMetadata();
        }

        internal static bool SealVerifies(IFiscalDocument document, string seal, string digest)
        {
            // digest names the hash the seal was made with: SHA1 for CFDI, Retenciones and CFD
            // here, SHA256 for DoctoDigital.
            return BLCryptographicService.validaSello(seal, document.GetOriginalStringComprobante(), new X509Certificate2(SigningTests.Cer), digest);
        }

        [Fact]
        public void CfdiIsSealedKeepingItsAddendaAndStampedInDemoMode()
        {
            string index = "fiscal-" + Guid.NewGuid().ToString("N");
            Guid cert = StoreCertificate(index);
            // An addenda is appended to the unsealed CFDI to check that issuing keeps it in the
            // stored body.
            string xml = Unsealed("cfdi32.xml").Replace("</cfdi:Comprobante>", "<cfdi:Addenda><Pedido>77</Pedido></cfdi:Addenda></cfdi:Comprobante>");
            Guid guid = Store(new DocumentCFDI(index, Guid.NewGuid(), Serializer.DeserializeObject<DSLCommon.CFDI.Comprobante>(xml), ""));

            IFiscalDocument cfdi = new FiscalDocumentFactory().CreateDocument(index, cert, guid, Tag(index));
            cfdi.Issue(SigningTests.Password);
            ((Documents.CFDI)cfdi).Stamping();
            Save(cfdi);

            XmlElement body = StoredBody(index, guid);
            Assert.IsType<Documents.CFDI>(cfdi);
            // The expected number is that of the certificate in SigningTests.Cer, which issuing
            // writes into noCertificado.
            Assert.Equal("30001000000300023708", body.GetAttribute("noCertificado"));
            Assert.True(SealVerifies(cfdi, body.GetAttribute("sello"), "SHA1"));
            Assert.Contains("<Pedido>77</Pedido>", body.OuterXml);
            Assert.Equal("00000000-0000-0000-0000-000000000000", ((Documents.CFDI)cfdi).GetTimbreFiscal().UUID);
        }

        [Fact]
        public void CfdiStampingGoesToThePacThatRefusesUnpaidAccounts()
        {
            string index = "fiscal-" + Guid.NewGuid().ToString("N");
            Guid cert = StoreCertificate(index);
            Guid guid = Store(new DocumentCFDI(index, Guid.NewGuid(), Serializer.DeserializeObject<DSLCommon.CFDI.Comprobante>(Unsealed("cfdi32.xml")), ""));
            // This CFDI is built directly and loads its metadata explicitly. Stamping then goes to
            // the PAC, whose AccountPaid flag decides between a 401 refusal and a stamp.
            Documents.CFDI cfdi = new Documents.CFDI(index, cert, guid, Tag(index), false, SaciEntities.Sessions.Type.Fiscal);
            cfdi.GetMetadata();
            cfdi.Issue(SigningTests.Password);

            ExceptionDSL refused = Assert.Throws<ExceptionDSL>(() => cfdi.Stamping());
            Assert.Equal("401", refused.Code);

            // AccountPaid is static, so it is reset in finally and other tests keep seeing the
            // refusing default.
            PAC.PacStandIn.AccountPaid = true;
            try
            {
                cfdi.Stamping();
            }
            finally
            {
                PAC.PacStandIn.AccountPaid = false;
            }
            DSLCommon.CFDI.TimbreFiscalDigital tfd = cfdi.GetTimbreFiscal();
            Assert.NotEqual(Guid.Empty, new Guid(tfd.UUID));
            string tfdCadena = cfdi.GetOriginalStringTimbreFiscal(Serializer.SerializeObject(tfd));
            // The stamp's selloSAT is checked against the TimbreFiscalDigital original string
            // using the PAC's certificate.
            Assert.True(BLCryptographicService.validaSello(tfd.selloSAT, tfdCadena, new X509Certificate2(PAC.PacStandIn.Certificate), "SHA1"));
        }

        [Fact]
        public void RetencionesAndCfdAreSealedThroughTheFactory()
        {
            string index = "fiscal-" + Guid.NewGuid().ToString("N");
            Guid cert = StoreCertificate(index);
            Guid retencionGuid = Store(new DocumentRetenciones(index, Guid.NewGuid(), Serializer.DeserializeObject<DSLCommon.CFDI.Retenciones>(Unsealed("retenciones.xml")), ""));
            Guid cfdGuid = Store(new DocumentCFD(index, Guid.NewGuid(), Serializer.DeserializeObject<DSLCommon.CFD.Comprobante>(Unsealed("cfd22.xml")), ""));

            IFiscalDocument retencion = new FiscalDocumentFactory().CreateDocument(index, cert, retencionGuid, Tag(index));
            retencion.Issue(SigningTests.Password);
            ((Documents.Retenciones)retencion).Stamping(true);
            Assert.Equal("401", Assert.Throws<ExceptionDSL>(() => ((Documents.Retenciones)retencion).Stamping(false)).Code);
            Save(retencion);
            IFiscalDocument cfd = new FiscalDocumentFactory().CreateDocument(index, cert, cfdGuid, Tag(index));
            cfd.Issue(SigningTests.Password);
            // The CFD is only issued and saved, never stamped.
            Save(cfd);

            XmlElement retencionBody = StoredBody(index, retencionGuid);
            Assert.True(SealVerifies(retencion, retencionBody.GetAttribute("Sello"), "SHA1"));
            Assert.Equal("00000000-0000-0000-0000-000000000000", ((Documents.Retenciones)retencion).GetTimbreFiscal().UUID);
            Assert.True(SealVerifies(cfd, StoredBody(index, cfdGuid).GetAttribute("sello"), "SHA1"));
        }

        [Fact]
        public void DoctoDigitalIsSignedWithSha256()
        {
            string index = "fiscal-" + Guid.NewGuid().ToString("N");
            Guid cert = StoreCertificate(index);
            var document = Serializer.DeserializeObject<DSLCommon.CFDI.DoctoDigital_1_0>(
                "<dd:DoctoDigital xmlns:dd=\"http://www.sat.gob.mx/esquemas/DoctoDigital/1\" Version=\"1.0\" FechaDocto=\"2017-06-01T10:00:00\"><dd:Emisor ERFC=\"" + Rfc + "\"/></dd:DoctoDigital>");

            // Issue fills NumCert and Firma on the passed document object itself, which is why the
            // asserts read them from document.
            Documents.DoctoDigital_1_0 docto = new Documents.DoctoDigital_1_0(index, cert, Guid.NewGuid(), document, Tag(index));
            docto.Issue(SigningTests.Password);

            Assert.Equal("30001000000300023708", document.NumCert);
            Assert.True(SealVerifies(docto, document.Firma, "SHA256"));
        }

        [Fact]
        public void WrongPasswordSchemaErrorsAndLateIssueDatesAreRefused()
        {
            string index = "fiscal-" + Guid.NewGuid().ToString("N");
            Guid cert = StoreCertificate(index);
            Guid good = Store(new DocumentCFDI(index, Guid.NewGuid(), Serializer.DeserializeObject<DSLCommon.CFDI.Comprobante>(Unsealed("cfdi32.xml")), ""));
            Guid broken = Store(new DocumentCFDI(index, Guid.NewGuid(), Serializer.DeserializeObject<DSLCommon.CFDI.Comprobante>(Unsealed("cfdi32.xml").Replace("total=\"1160.00\"", "total=\"mil\"")), ""));

            // Both errors surface from Issue: a wrong password gives 12001, and a total that is
            // not a number gives 12023.
            Assert.Equal("12001", Assert.Throws<ExceptionDSL>(() => new FiscalDocumentFactory().CreateDocument(index, cert, good, Tag(index)).Issue("otra")).Code);
            Assert.Equal("12023", Assert.Throws<ExceptionDSL>(() => new FiscalDocumentFactory().CreateDocument(index, cert, broken, Tag(index)).Issue(SigningTests.Password)).Code);

            // The two dates are five minutes and eighty hours old; the Replace calls only work if
            // cfdi32.xml holds exactly 2017-06-01T10:00:00.
            string now = DateTime.Now.AddMinutes(-5).ToString("yyyy-MM-ddTHH:mm:ss"), late = DateTime.Now.AddHours(-80).ToString("yyyy-MM-ddTHH:mm:ss");
            Documents.CFDI recent = new Documents.CFDI(index, cert, Guid.NewGuid(), Serializer.DeserializeObject<DSLCommon.CFDI.Comprobante>(Unsealed("cfdi32.xml").Replace("2017-06-01T10:00:00", now)), Tag(index), true, SaciEntities.Sessions.Type.Fiscal);
            Documents.CFDI old = new Documents.CFDI(index, cert, Guid.NewGuid(), Serializer.DeserializeObject<DSLCommon.CFDI.Comprobante>(Unsealed("cfdi32.xml").Replace("2017-06-01T10:00:00", late)), Tag(index), true, SaciEntities.Sessions.Type.Fiscal);
            Assert.True(recent.Validate72hrs(0));
            // Validate72hrs(0) accepts the recent date and throws 12027 for the eighty-hour-old
            // one.
            Assert.Equal("12027", Assert.Throws<ExceptionDSL>(() => old.Validate72hrs(0)).Code);
        }
    }
}
