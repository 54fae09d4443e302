/*
 * Stores a minimal accounting document of each type, issues it with a stored certificate, and
 * checks its cadena original, its certificate number and its seal. It also checks that a document
 * with a schema error is refused. Store builds the XML as a string and turns it, by reflection,
 * into the classes named by xmlClass and baseType, so one test body covers every row of the
 * theory. Each test uses its own index name.
 */
using System;
using System.IO;
using System.Xml;
using CFDStamp.Implement;
using CFDStamp.Interface;
using DSLCommon;
using Xunit;

namespace CFDStamp.Tests
{
    public class AccountingTests
    {
        /// <summary>
        /// Sets the working folder to the test output folder once, before any test of the class, so
        /// that relative paths used by the code under test resolve there.
        /// </summary>
        static AccountingTests()
        {
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
        }

        /// <summary>
        /// Returns the guid of the stored document and hands back the deserialized object through
        /// document, so a test can later build the document class directly; mes defaults to 05.
        /// </summary>
        private static Guid Store(string index, string baseType, string xmlClass, string root, string ns, string version, out object document, string mes = "05")
        {
            string xml = "<ce:" + root + " xmlns:ce=\"www.sat.gob.mx/esquemas/ContabilidadE/" + ns + "\" Version=\"" + version + "\" RFC=\"AAA010101AAA\" Mes=\"" + mes + "\" Anio=\"2017\">"
                + "<ce:Ctas NumCta=\"101\" Desc=\"Caja\" SaldoIni=\"10.00\"/></ce:" + root + ">";
            document = typeof(Serializer).GetMethod("DeserializeObject").MakeGenericMethod(typeof(Metadata).Assembly.GetType("DSLCommon.CFDI." + xmlClass)).Invoke(null, new object[] { xml });
            // The stored document class is created by name with a new guid and an empty last
            // argument, and is dynamic so that SetDocumentBody and SetMetadata bind at run time.
            dynamic stored = Activator.CreateInstance(typeof(Metadata).Assembly.GetType("DigitalStorage.Documents." + baseType), index, Guid.NewGuid(), document, "");
            stored.SetDocumentBody();
            stored.SetMetadata();
            return stored.GuidDocument;
        }

        /// <summary>
        /// The 1.1 rows run on Lucene storage and the 1.3 rows on SQL storage.
        /// </summary>
        [Theory]
        [InlineData("DocumentAccounting", "Polizas_1_1", "Polizas", "1_1/PolizasPeriodo", "1.1", "Lucene")]
        [InlineData("DocumentAccountingCatalog", "Catalogo_1_1", "Catalogo", "1_1/CatalogoCuentas", "1.1", "Lucene")]
        [InlineData("DocumentBriefAccounting", "Balanza_1_1", "Balanza", "1_1/BalanzaComprobacion", "1.1", "Lucene")]
        [InlineData("DocumentAuxiliarCtas", "AuxiliarCtas", "AuxiliarCtas", "1_1/AuxiliarCtas", "1.1", "Lucene")]
        [InlineData("DocumentAuxiliarFolios", "RepAuxFol", "RepAuxFol", "1_1/AuxiliarFolios", "1.1", "Lucene")]
        [InlineData("DocumentAccounting_1_3", "PolizasSACI_1_3", "Polizas", "1_3/PolizasPeriodo", "1.3", "SQL")]
        [InlineData("DocumentAccountingCatalog_1_3", "CatalogoSACI_1_3", "Catalogo", "1_3/CatalogoCuentas", "1.3", "SQL")]
        [InlineData("DocumentBriefAccounting_1_3", "BalanzaSACI_1_3", "Balanza", "1_3/BalanzaComprobacion", "1.3", "SQL")]
        [InlineData("DocumentAuxiliarCtas_1_3", "AuxiliarCtasSACI_1_3", "AuxiliarCtas", "1_3/AuxiliarCtas", "1.3", "SQL")]
        [InlineData("DocumentAuxiliarFolios_1_3", "RepAuxFolSACI_1_3", "RepAuxFol", "1_3/AuxiliarFolios", "1.3", "SQL")]
        public void AccountingDocumentIsSealedWithItsCadenaOriginal(string baseType, string xmlClass, string root, string ns, string version, string storageType)
        {
            string index = "accounting-" + Guid.NewGuid().ToString("N");
            using (new TestSettings("Default", storageType))
            {
                Guid cert = FiscalDocumentsTests.StoreCertificate(index);
                Guid guid = Store(index, baseType, xmlClass, root, ns, version, out object xmlDocument);

                // PreIssue is not on IFiscalDocument, hence the dynamic casts; after Issue, the
                // body and metadata are stored again so that the body read back carries
                // noCertificado and Sello.
                IFiscalDocument document = new FiscalDocumentFactory().CreateDocument(index, cert, guid, FiscalDocumentsTests.Tag(index));
                ((dynamic)document).PreIssue();
                document.Issue(SigningTests.Password);
                ((dynamic)document).SetDocumentBody();
                ((dynamic)document).SetMetadata();

                XmlElement body = FiscalDocumentsTests.StoredBody(index, guid);
                // For version 1.1 the string must begin with ||1.1|AAA010101AAA|05|2017|, and the
                // single account must end it with |101|Caja|10.00||.
                Assert.StartsWith("||" + version + "|AAA010101AAA|05|2017|", document.GetOriginalStringComprobante());
                Assert.Contains("|101|Caja|10.00||", document.GetOriginalStringComprobante());
                Assert.Equal("30001000000300023708", body.GetAttribute("noCertificado"));
                Assert.True(FiscalDocumentsTests.SealVerifies(document, body.GetAttribute("Sello"), "SHA1"));

                // Sin certificado el documento también da su cadena original.
                IFiscalDocument withoutCertificate = (IFiscalDocument)Activator.CreateInstance(document.GetType(), index, guid, xmlDocument, FiscalDocumentsTests.Tag(index));
                Assert.StartsWith("||" + version + "|AAA010101AAA|05|2017|", withoutCertificate.GetOriginalStringComprobante());
            }
        }

        [Fact]
        public void SchemaErrorsAreRefused()
        {
            string index = "accounting-" + Guid.NewGuid().ToString("N");
            using (new TestSettings("Default", "SQL"))
            {
                Guid cert = FiscalDocumentsTests.StoreCertificate(index);
                // Month 14 is out of range, so this 1.3 Balanza fails schema validation when it is
                // pre-issued.
                Guid broken = Store(index, "DocumentBriefAccounting_1_3", "BalanzaSACI_1_3", "Balanza", "1_3/BalanzaComprobacion", "1.3", out _, "14");

                dynamic brokenDocument = new FiscalDocumentFactory().CreateDocument(index, cert, broken, FiscalDocumentsTests.Tag(index));
                // brokenDocument is dynamic, so the cast picks the Action overload of
                // Assert.Throws; the refusal carries code 12023.
                Assert.Equal("12023", Assert.Throws<ExceptionDSL>((Action)(() => brokenDocument.PreIssue())).Code);
            }
        }
    }
}
