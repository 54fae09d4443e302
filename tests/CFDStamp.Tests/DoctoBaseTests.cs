using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using CFDStamp.DoctoDigital;
using CFDStamp.Implement;
using DigitalStorage;
using DigitalStorage.Documents;
using DSLCommon;
using Stamping.BusinessLayer;
using Xunit;

namespace CFDStamp.Tests
{
    /// <summary>
    /// Starts the PAC REST stand-in (stubs/pac_server.py) for the tests that talk to it.
    /// </summary>
    public sealed class PacServer : IDisposable
    {
        /// <summary>The stand-in's address, from the PAC service setting.</summary>
        public static readonly string Url = "http://" + new SaciReferences.ConfigurationServices.ConfigurationClient().GetValue("Fiscal", "AppSettings", "URLPACService").Split('/')[0];
        /// <summary>
        /// The Python process; Dispose kills it.
        /// </summary>
        private readonly Process _server;

        public PacServer()
        {
            // The working folder is set so that the relative folders Descargas and StrTmp land in
            // the test output folder.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            Directory.CreateDirectory("Descargas");
            // Five levels up from the output folder, then into stubs, where the script lives.
            string script = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/pac_server.py"));
            // The script gets its quoted path, the port taken from Url, and the Descargas folder;
            // its output is redirected so that it can be read below.
            _server = Process.Start(new ProcessStartInfo("/usr/bin/python3", "\"" + script + "\" " + new Uri(Url).Port + " Descargas") { UseShellExecute = false, RedirectStandardOutput = true });
            // Waits for the script's first line of output before the first request is sent.
            _server.StandardOutput.ReadLine();
            Certificate = Convert.FromBase64String(new WebClient().DownloadString(Url + "/certificado"));
        }

        public byte[] Certificate { get; private set; }

        public void SetPaid(bool paid)
        {
            new WebClient().UploadString(Url + "/control/" + (paid ? "paid" : "unpaid"), "");
        }

        /// <summary>The last confirmation code the stand-in asked for.</summary>
        public string Captcha()
        {
            return new WebClient().DownloadString(Url + "/control/captcha");
        }

        public void Dispose()
        {
            // Runs when xUnit disposes the class fixture after the last test of DoctoBaseTests.
            _server.Kill();
        }
    }

    /// <summary>
    /// As an xUnit class fixture, one PacServer is created for the class and passed to each test
    /// through the constructor.
    /// </summary>
    public class DoctoBaseTests : IClassFixture<PacServer>
    {
        private readonly PacServer _pac;

        public DoctoBaseTests(PacServer pac)
        {
            _pac = pac;
        }

        /// <summary>
        /// additional is read as key, value pairs; for example ("Confirmacion", "x") adds
        /// AdditionalInformation/Confirmacion = x. The session id is new on each call.
        /// </summary>
        private static DocumentParameters Parameters(string index, Guid document, Guid certificate, string type, bool demo, params string[] additional)
        {
            DocumentParameters parameters = new DocumentParameters { Version = "1.0" };
            Action<string, string, string> add = (s, k, v) => parameters.Parameters.Add(new Parameter { Section = s, Key = k, Value = v });
            add("session", "indexname", index);
            add("session", "id", Guid.NewGuid().ToString());
            add("document", "id", document.ToString());
            add("document", "type", type);
            // Starts empty; the stamped XML is read back through this document/xml parameter.
            add("document", "xml", "");
            // bool.ToString writes True or False.
            add("document", "demo", demo.ToString());
            add("certificate", "id", certificate.ToString());
            add("certificate", "password", SigningTests.Password);
            add("licensing", "token", "TOKEN-1");
            // Checked later in the stored metadata as ReferenceApp.
            add("metadataapp", "ReferenceApp", "pedido 5");
            for (int i = 0; i < additional.Length; i += 2)
                add("AdditionalInformation", additional[i], additional[i + 1]);
            return parameters;
        }

        /// <summary>
        /// Stores the unsealed sample, after the optional change to its text, as a
        /// DocumentComprobante body and metadata, and returns its guid.
        /// </summary>
        private static Guid StoreDocument(string index, string file, Func<string, string> change = null)
        {
            string xml = FiscalDocumentsTests.Unsealed(file);
            DocumentComprobante stored = new DocumentComprobante(index, Guid.NewGuid(), change == null ? xml : change(xml));
            stored.SetDocumentBody();
            stored.SetMetadata();
            return stored.GuidDocument;
        }

        private static string Xml(DocumentParameters parameters) { return parameters.GetParameterValue("document", "xml"); }

        [Fact]
        public void StoredCfdiIsValidatedSealedAndStampedInDemoMode()
        {
            string index = "docto-" + Guid.NewGuid().ToString("N");
            Guid cert = FiscalDocumentsTests.StoreCertificate(index);
            // The Addenda, out of its place for the schema, is one of the configured invalid nodes.
            Guid guid = StoreDocument(index, "cfdi33.xml", xml => xml.Replace("<cfdi:Emisor ", "<cfdi:Addenda><Pedido>5</Pedido></cfdi:Addenda><cfdi:Emisor "));
            DocumentParameters parameters = Parameters(index, guid, cert, "Factura", true);

            // The order matters: validate, seal, stamp, then record the additional metadata and
            // the SelladoTimbrado status.
            DoctoBase docto = new DoctoBase(parameters);
            Assert.False(docto.ValidateDocument().HasError);
            docto.Issue();
            docto.Stamp();
            docto.SetAdditionalMetadata();
            docto.SetMetadata(MetadataEstatus.SelladoTimbrado, false);

            Assert.Equal("AAA010101AAA", docto.rfcDocument());
            // The CFDI 3.3 seal is checked with SHA256 against the signing certificate.
            Assert.True(BLCryptographicService.validaSello(docto.GetSello(), docto.GetOriginalStringComprobante(), new X509Certificate2(SigningTests.Cer), "SHA256"));
            // A demo stamp gives a UUID that begins with zeros, both in the parameter and in the
            // stored document.
            Assert.Contains("UUID=\"00000000-", Xml(parameters));
            Metadata stored = new DocumentMetaData(guid, index).GetMetadata();
            Assert.Contains("UUID=\"00000000-", stored.Document.OuterXml);
            Assert.Equal("SelladoTimbrado", FileUploadTests.App(stored, MetadataAppType.Status));
            Assert.Equal("pedido 5", FileUploadTests.App(stored, MetadataAppType.ReferenceApp));
        }

        [Theory]
        [InlineData("Lucene")]
        [InlineData("SQL")]
        public void PacRefusesUnpaidAsksForConfirmationAndThenStamps(string storageType)
        {
            string index = "docto-" + Guid.NewGuid().ToString("N");
            using (new TestSettings("Default", storageType))
            {
                Guid cert = FiscalDocumentsTests.StoreCertificate(index);
                Guid guid = StoreDocument(index, "retenciones.xml");
                DocumentParameters parameters = Parameters(index, guid, cert, "RetencionPagos", false);
                DoctoBase docto = new DoctoBase(parameters);
                docto.Issue();

                // The first attempt, with the account not marked paid, is refused with code 401
                // and the balance message.
                ExceptionDSL refused = Assert.Throws<ExceptionDSL>(() => docto.Stamp());
                Assert.Equal("401", refused.Code);
                Assert.Contains("La cuenta no tiene saldo suficiente", refused.Message);
                // Only SQL storage is checked for the TimbradoFallido status.
                if (storageType == "SQL")
                    Assert.Equal((int)MetadataEstatus.TimbradoFallido, DocumentStatus.Read(index, guid, (int)MetadataType.RetencionPagos).Status);

                _pac.SetPaid(true);
                try
                {
                    ExceptionDSL captcha = Assert.Throws<ExceptionDSL>(() => docto.Stamp());
                    Assert.StartsWith("CFDI33127", captcha.Code);
                    Assert.True(File.Exists(Path.Combine("StrTmp", guid + ".cph")));
                    Assert.Equal("TimbradoPendienteCaptcha", FileUploadTests.App(new DocumentMetaData(guid, index).GetMetadata(), MetadataAppType.Status));

                    // The same Parameter object stays in the list, so setting its Value later
                    // changes what the next Stamp sends without adding it again.
                    Parameter confirmation = new Parameter { Section = "AdditionalInformation", Key = "Confirmacion", Value = "no-es" };
                    parameters.Parameters.Add(confirmation);
                    // A wrong confirmation gives CFDI33128 and leaves the status pending.
                    Assert.Equal("CFDI33128", Assert.Throws<ExceptionDSL>(() => docto.Stamp()).Code);
                    Assert.Equal("TimbradoPendienteCaptcha", FileUploadTests.App(new DocumentMetaData(guid, index).GetMetadata(), MetadataAppType.Status));

                    confirmation.Value = _pac.Captcha();
                    docto.Stamp();
                }
                finally
                {
                    _pac.SetPaid(false);
                }

                XmlDocument stamped = new XmlDocument();
                stamped.LoadXml(Xml(parameters));
                XmlElement tfd = (XmlElement)stamped.GetElementsByTagName("TimbreFiscalDigital", "http://www.sat.gob.mx/TimbreFiscalDigital")[0];
                Assert.Equal(docto.GetSello(), tfd.GetAttribute("selloCFD"));
                Assert.True(BLCryptographicService.validaSello(tfd.GetAttribute("selloSAT"), docto.GetOriginalStringTimbreFiscal(), new X509Certificate2(_pac.Certificate), "SHA1"));
            }
        }

        [Fact]
        public void AdditionalServicesAndCaptchaComeFromThePac()
        {
            // Only the document type is given; the answer must name the Pago service and echo the
            // query sent.
            DocumentParameters parameters = new DocumentParameters();
            parameters.Parameters.Add(new Parameter { Section = "document", Key = "type", Value = "ComplementoPago" });

            string answer = new AdditionalServicesPAC().AdditionalServicePAC(parameters, "{\"Consulta\":\"saldo\"}");

            Assert.Contains("\"Servicio\": \"Pago\"", answer);
            Assert.Contains("\"Consulta\": \"saldo\"", answer);
            // The captcha content comes back as base64 text that starts with the prefix asserted.
            string image = new GetUrlCaptcha(PacServer.Url + "/captcha").GetURLCaptchaContent();
            Assert.StartsWith("iVBORw0KGgo", image);
        }
    }
}
