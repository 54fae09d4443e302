/*
 * Tests digital seals made from the issuer key file and certificate in Data. It also covers
 * building a PFX from them, rejection of a wrong password, and XML-DSig signing of cancellation
 * requests. Pfx rebuilds the PFX on each call and is internal for reuse by other test classes.
 * Verifies checks signed XML with SignedXml, using the key carried in the signature's KeyInfo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using DSLCommon;
using DSLCommon.CFDI;
using Stamping.BusinessLayer;
using Xunit;

namespace CFDStamp.Tests
{
    public class SigningTests
    {
        internal const string Password = "12345678a";
        internal static readonly string KeyFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "emisor.key");
        internal static readonly byte[] Cer = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "emisor.cer"));
        /// <summary>
        /// Fixed original string to seal. Tests alter its 1160.00 amount to show a seal no longer
        /// matches.
        /// </summary>
        private const string Cadena = "||3.3|B|200|2017-06-01T10:00:00|01|1000.00|MXN|1160.00||";

        internal static byte[] Pfx() { return new BLCryptographicService().getPFX(Cer, File.ReadAllBytes(KeyFile), Password); }

        /// <summary>
        /// MakeSignaturePKI takes a lowercase digest name, while validaSello takes the upper-case
        /// form.
        /// </summary>
        [Theory]
        [InlineData("sha1", "SHA1")]
        [InlineData("sha256", "SHA256")]
        [InlineData("md5", "MD5")]
        public void SealFromTheKeyFileVerifiesWithItsDigestOnly(string digest, string oid)
        {
            string seal = BLCryptographicService.MakeSignaturePKI(Cadena, KeyFile, Password, digest);
            X509Certificate2 cert = new X509Certificate2(Cer);

            Assert.True(BLCryptographicService.validaSello(seal, Cadena, cert, oid));
            Assert.False(BLCryptographicService.validaSello(seal, Cadena.Replace("1160.00", "1170.00"), cert, oid));
            // Verifying with any other digest must fail: MD5 is tried for SHA1 and SHA256, and
            // SHA1 for MD5.
            Assert.False(BLCryptographicService.validaSello(seal, Cadena, cert, oid == "MD5" ? "SHA1" : "MD5"));
            Assert.True(BLCryptographicService.ValidateSignaturePKI(seal, Cadena, Convert.ToBase64String(Cer), digest));
        }

        [Fact]
        public void SealWithoutItsLeadingZeroBytesStillVerifies()
        {
            X509Certificate2 cert = new X509Certificate2(Cer);
            // No upper bound: the loop tries suffixes until a seal happens to start with a zero
            // byte, roughly one in 256 attempts. Stripping those bytes gives a signature shorter
            // than the key size, which both verifiers must still accept.
            for (int i = 0; ; i++)
            {
                string text = Cadena + i;
                // No digest is passed here; the SHA1 checks below succeeding show that the default
                // seal verifies as SHA1.
                byte[] seal = Convert.FromBase64String(BLCryptographicService.MakeSignaturePKI(text, KeyFile, Password));
                if (seal[0] != 0)
                    continue;
                string shortSeal = Convert.ToBase64String(seal.SkipWhile(b => b == 0).ToArray());
                Assert.True(BLCryptographicService.validaSello(shortSeal, text, cert, "SHA1"));
                Assert.True(BLCryptographicService.ValidateSignaturePKI(shortSeal, text, Convert.ToBase64String(Cer)));
                return;
            }
        }

        [Fact]
        public void PfxBuiltFromCertificateAndKeySealsDocuments()
        {
            byte[] pfx = Pfx();

            // HasPrivateKey shows the key file's private key was merged with the certificate.
            Assert.True(new X509Certificate2(pfx, Password).HasPrivateKey);
            DSLCommon.SealDataResult seal = new CFDStamp.Utilities.SealDocument(Password, pfx).SealData(Cadena);
            Assert.Equal("30001000000300023708", seal.CertificateNumber);
            Assert.Equal(Convert.ToBase64String(Cer), seal.Certificate);
            Assert.True(BLCryptographicService.validaSello(seal.DigitalSeal, Cadena, new X509Certificate2(Cer), "SHA1"));
            // Equal seals mean the PFX path and the key-file path sign with the same key and
            // digest.
            Assert.Equal(seal.DigitalSeal, BLCryptographicService.MakeSignaturePKI(Cadena, KeyFile, Password));
        }

        [Fact]
        public void WrongPasswordIsRefused()
        {
            BLCryptographicService crypto = new BLCryptographicService("", "", "") { PFX = Pfx(), OriginalString = Cadena };

            // Each API reports a wrong password differently. EncryptPFX throws a plain Exception
            // with this exact message, SealDocument throws ExceptionDSL code 12025, and
            // MakeSignaturePKI returns an empty string.
            Assert.Equal("La contraseña del certificado no es válida..", Assert.Throws<Exception>(() => crypto.EncryptPFX(BLCryptographicService.TypeCryptoServiceProvider.SHA1, "otra")).Message);
            Assert.Equal("12025", Assert.Throws<ExceptionDSL>(() => new CFDStamp.Utilities.SealDocument("otra", Pfx()).SealData(Cadena)).Code);
            Assert.Equal("", BLCryptographicService.MakeSignaturePKI(Cadena, KeyFile, "otra"));
        }

        private static bool Verifies(string xml)
        {
            // PreserveWhitespace keeps the text exactly as serialized, since any whitespace change
            // alters the digests being checked.
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(xml);
            SignedXml signed = new SignedXml(doc);
            signed.LoadXml((XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
            return signed.CheckSignature();
        }

        [Fact]
        public void CancellationRequestIsSignedWithTheCertificate()
        {
            var folios = new List<DSLCommon.PAC.CancelacionFolios> { new DSLCommon.PAC.CancelacionFolios { UUID = "6F1A3B52-0C55-4E6B-9F0A-1D2C3B4A5E61" } };
            var generator = new GenerateSignatureCancelaCFDI();

            // The lowercase RFC is expected back upper-cased in RfcEmisor.
            Cancelacion request = generator.GenerarSignature("aaa010101aaa", new DateTime(2017, 6, 2, 9, 0, 0), folios, Pfx(), Password);
            string xml = Serializer.SerializeObject(request);

            Assert.True(Verifies(xml), xml);
            Assert.Equal("AAA010101AAA", request.RfcEmisor);
            Assert.Equal(new X509Certificate2(Cer).Issuer, request.Signature.KeyInfo.X509Data.X509IssuerSerial.X509IssuerName);
            Assert.Equal(new X509Certificate2(Cer).GetSerialNumberString(), request.Signature.KeyInfo.X509Data.X509IssuerSerial.X509SerialNumber);
            Assert.Equal(Cer, request.Signature.KeyInfo.X509Data.X509Certificate);
            // Changing one character of the UUID must break verification, so the folio list is
            // covered by the signature.
            Assert.False(Verifies(xml.Replace("6F1A3B52", "6F1A3B53")));

            // The retention variant takes two namespace URIs and must embed the same certificate
            // and a non-empty signature value.
            Cancelacion retention = generator.GenerarSignatureRet("AAA010101AAA", new DateTime(2017, 6, 2, 9, 0, 0), folios, Pfx(), Password, "http://www.sat.gob.mx/esquemas/retencionpago/1", "http://cancelacfd.sat.gob.mx");
            Assert.Equal(Cer, retention.Signature.KeyInfo.X509Data.X509Certificate);
            Assert.NotEmpty(retention.Signature.SignatureValue);
        }

        [Fact]
        public void CancelServicesRequestGetsTheFilledSealTemplate()
        {
            string request = "<CancelaCFD xmlns=\"http://cancelacfd.sat.gob.mx\"><Cancelacion RfcEmisor=\"AAA010101AAA\"><UUID>6F1A3B52-0C55-4E6B-9F0A-1D2C3B4A5E61</UUID></Cancelacion></CancelaCFD>";
            // getXMLCancelServicesSigned reads the request XML and the PFX password from the
            // "xmlToSeal" and "certPass" keys.
            var parameters = new Dictionary<string, string> { { "xmlToSeal", request }, { "certPass", Password } };

            string signed = new GenerateSignatureCancelaCFDI().getXMLCancelServicesSigned(parameters, Pfx());

            // Any "@@" left in the output would mean a template marker was not filled in.
            Assert.DoesNotContain("@@", signed);
            Assert.Contains("<X509Certificate>" + Convert.ToBase64String(Cer) + "</X509Certificate>", signed);
            Assert.True(Verifies(signed), signed);
        }
    }
}
