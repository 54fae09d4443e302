/*
 * Tests StampService reception validation. Each call takes base64 XML plus the company RFC and
 * returns a ValidationResult whose items carry a code, a result and a description. The static
 * constructor fixes the working directory and stores the PAC certificate through
 * DigitalStorageClient once, before any test runs. Most tests take a valid sample from Data,
 * change one attribute with string Replace, and assert the result of the specific code that change
 * should affect.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using CFDStamp.Implement;
using CFDStamp.Implement.Validation;
using SaciReferences.DigitalStorageServices;
using Xunit;

namespace CFDStamp.Tests
{
    public class StampServiceTests
    {
        static StampServiceTests()
        {
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            new DigitalStorageClient().SetPublicCertificate(Convert.ToBase64String(File.ReadAllBytes("Data/pac.cer")));
        }

        /// <summary>
        /// The service receives the document as base64 of its UTF-8 bytes.
        /// </summary>
        internal static string Base64(string xml) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(xml)); }

        internal static string Doc(string name) { return File.ReadAllText(Path.Combine("Data", name)); }

        /// <summary>
        /// Renders every item as code=result, adding the description for non-OK results. It is used
        /// as the assertion message so a failure shows which checks failed.
        /// </summary>
        private static string Results(ValidationResult r)
        {
            return string.Join(" ", r.ValidationItemResult.Select(i => i.codeValidation + "=" + i.validationResult + (i.validationResult == TypeValidationResult.OK ? "" : " (" + i.descriptionValidation + ")")));
        }

        [Theory]
        [InlineData("cfd22.xml")]
        [InlineData("cfdi32.xml")]
        [InlineData("cfdi33.xml")]
        [InlineData("retenciones.xml")]
        public void ValidReceivedDocumentPassesEveryCheck(string file)
        {
            ValidationResult result = new StampService().ValidateReceptionComprobante(Base64(Doc(file)), "BBB010101BBB");

            Assert.True(result.IsValid, Results(result));
            Assert.Equal("AAA010101AAA", result.RFCIssuer);
            Assert.All(result.ValidationItemResult, i => Assert.Equal(TypeValidationResult.OK, i.validationResult));
        }
        /// <summary>
        /// First throws when the code is absent, so a test also fails if the expected check was
        /// never run.
        /// </summary>
        private static TypeValidationResult Check(ValidationResult r, string code)
        {
            return r.ValidationItemResult.First(i => i.codeValidation == code).validationResult;
        }

        [Fact]
        public void ChangedAmountFailsTheSealCheck()
        {
            // Raising Total breaks the issuer seal (2.8) but leaves the timbre check 4.10 OK.
            ValidationResult result = new StampService().ValidateReceptionComprobante(Base64(Doc("cfdi33.xml").Replace("Total=\"1160.00\"", "Total=\"1170.00\"")), "BBB010101BBB");

            Assert.False(result.IsValid);
            Assert.Equal(TypeValidationResult.Error, Check(result, "2.8"));
            Assert.Equal(TypeValidationResult.OK, Check(result, "4.10"));
        }

        [Fact]
        public void AlteredTimbreFailsTheTimbreChecks()
        {
            string xml = Doc("cfdi32.xml");
            // Three separate mutations. A changed FechaTimbrado breaks 4.7 while the issuer seal
            // 2.8 stays OK. An "A" prefixed to selloCFD breaks 4.10. An unknown SAT certificate
            // number breaks 4.4.
            ValidationResult satSeal = new StampService().ValidateReceptionComprobante(Base64(xml.Replace("FechaTimbrado=\"2017-06-01T10:05:00\"", "FechaTimbrado=\"2017-06-01T10:06:00\"")), "BBB010101BBB");
            ValidationResult cfdSeal = new StampService().ValidateReceptionComprobante(Base64(xml.Replace("selloCFD=\"", "selloCFD=\"A")), "BBB010101BBB");
            ValidationResult noTimbre = new StampService().ValidateReceptionComprobante(Base64(xml.Replace("noCertificadoSAT=\"20001000000300022815\"", "noCertificadoSAT=\"20001000000300099999\"")), "BBB010101BBB");

            Assert.Equal(TypeValidationResult.Error, Check(satSeal, "4.7"));
            Assert.Equal(TypeValidationResult.OK, Check(satSeal, "2.8"));
            Assert.Equal(TypeValidationResult.Error, Check(cfdSeal, "4.10"));
            Assert.Equal(TypeValidationResult.Error, Check(noTimbre, "4.4"));

            // Rewrites the 1.1 timbre attributes into their 1.0 lowercase forms; 4.10 staying OK
            // shows both naming forms are read.
            string timbre10 = Doc("cfdi33.xml").Replace("Version=\"1.1\" UUID", "version=\"1.0\" UUID").Replace("SelloCFD=", "selloCFD=").Replace("NoCertificadoSAT=", "noCertificadoSAT=").Replace("SelloSAT=", "selloSAT=");
            Assert.Equal(TypeValidationResult.OK, Check(new StampService().ValidateReceptionComprobante(Base64(timbre10), "BBB010101BBB"), "4.10"));
        }

        [Fact]
        public void RfcOfTheCompanyMustBeTheReceptorOrTheEmisor()
        {
            string xml = Base64(Doc("cfdi33.xml"));
            StampService service = new StampService();

            // An RFC that is neither party fails 5.1, and 5.2 is then not evaluated at all. The
            // emisor's own RFC used for reception fails 5.2. The Issued variant checks 6.1
            // instead.
            ValidationResult other = service.ValidateReceptionComprobante(xml, "CCC010101CCC");
            ValidationResult issuedAsReceived = service.ValidateReceptionComprobante(xml, "AAA010101AAA");
            ValidationResult issued = service.ValidateReceptionComprobanteIssued(xml, "AAA010101AAA");
            ValidationResult issuedByOther = service.ValidateReceptionComprobanteIssued(xml, "BBB010101BBB");

            Assert.Equal(TypeValidationResult.Error, Check(other, "5.1"));
            Assert.DoesNotContain(other.ValidationItemResult, i => i.codeValidation == "5.2");
            Assert.Equal(TypeValidationResult.Error, Check(issuedAsReceived, "5.2"));
            Assert.True(issued.IsValid);
            Assert.Equal(TypeValidationResult.OK, Check(issued, "6.1"));
            Assert.Equal(TypeValidationResult.Error, Check(issuedByOther, "6.1"));
        }

        [Fact]
        public void EncodingCheckAcceptsUtf8TextAndRefusesInvalidBytes()
        {
            string xml = Doc("cfdi33.xml");
            // The comment after the XML declaration adds multi-byte UTF-8 characters. The first
            // 0xE2 lead byte is then replaced by 0xFF, a byte that never appears in valid UTF-8,
            // so check 1.1 must fail.
            xml = xml.Insert(xml.IndexOf("?>") + 2, "<!-- “€” -->");
            byte[] broken = Encoding.UTF8.GetBytes(xml);
            broken[Array.IndexOf(broken, (byte)0xE2)] = 0xFF;

            Assert.Equal(TypeValidationResult.OK, Check(new StampService().ValidateReceptionComprobante(Base64(xml), "BBB010101BBB"), "1.1"));
            Assert.Equal(TypeValidationResult.Error, Check(new StampService().ValidateReceptionComprobante(Convert.ToBase64String(broken), "BBB010101BBB"), "1.1"));
        }

        [Fact]
        public void EmisorRfcMustBeTheCertificateRfc()
        {
            // A changed emisor RFC fails 3.1 against the certificate, while 2.1 still passes.
            ValidationResult result = new StampService().ValidateReceptionComprobante(Base64(Doc("cfd22.xml").Replace("rfc=\"AAA010101AAA\"", "rfc=\"DDD010101DDD\"")), "BBB010101BBB");

            Assert.Equal(TypeValidationResult.Error, Check(result, "3.1"));
            Assert.Equal(TypeValidationResult.OK, Check(result, "2.1"));
        }

        [Fact]
        public void VersionMustMatchItsIssueDate()
        {
            // Backdating the cfd22 sample to 2011 must fail the version-versus-date check 1.4.
            ValidationResult result = new StampService().ValidateReceptionComprobante(Base64(Doc("cfd22.xml").Replace("fecha=\"2017-06-01T10:00:00\"", "fecha=\"2011-06-01T10:00:00\"")), "BBB010101BBB");

            Assert.Equal(TypeValidationResult.Error, Check(result, "1.4"));
        }

        [Fact]
        public void WithoutValidationReturnsTheBasicDataOnly()
        {
            // No checks are run, but the type, issuer RFC and number are still extracted.
            ValidationResult result = new StampService().ValidateReceptionComprobanteWithoutValidation(Base64(Doc("retenciones.xml")), "BBB010101BBB");

            Assert.Empty(result.ValidationItemResult);
            Assert.Equal(DSLCommon.MetadataType.Retencion, result.documentType);
            Assert.Equal("AAA010101AAA", result.RFCIssuer);
            Assert.Equal("R1", result.Number);
        }

        [Theory]
        [InlineData("esto no es XML")]
        [InlineData("<cfdi:Comprobante xmlns:cfdi=\"http://www.sat.gob.mx/cfd/3\" Version=\"3.3\"><cfdi:Emisor Rfc=\"AAA010101AAA\"/></cfdi:Comprobante>")]
        public void DocumentThatIsNotRecognizedFailsWellFormedness(string xml)
        {
            // Both unparsable text and a CFDI missing required content fail 1.2. Only 1.x items
            // are reported, so later check groups are skipped.
            ValidationResult result = new StampService().ValidateReceptionComprobante(Base64(xml), "BBB010101BBB");

            Assert.False(result.IsValid);
            Assert.Equal(TypeValidationResult.Error, Check(result, "1.2"));
            Assert.All(result.ValidationItemResult, i => Assert.StartsWith("1.", i.codeValidation));
        }
    }
}
