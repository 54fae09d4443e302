// Stand-in for the PAC's SOAP stamping services (the web references CFDStamp.Stamping2 and RetencionesService).
// It answers as the PAC answers an account without balance, unless a test's own call has set AccountPaid; then
// it stamps: a TFD 1.0 with a new UUID, the stamping time, the document's seal, and a selloSAT made with the
// stand-in's own certificate (RFC SAT970701NN3).
using System;
using System.Security.Cryptography;
using System.Text;
using System.Web.Services.Protocols;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace PAC
{
    public static class PacStandIn
    {
        /// <summary>Set only by a test's own call: the PAC account has balance.</summary>
        public static bool AccountPaid;

        public const string CertificateNumber = "20001000000300099991";

        private static readonly Lazy<Tuple<byte[], RSA>> _certificate = new Lazy<Tuple<byte[], RSA>>(() =>
        {
            RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            AsymmetricCipherKeyPair keys = generator.GenerateKeyPair();
            X509Name name = new X509Name("CN=PAC de pruebas de CFDStamp, 2.5.4.45=SAT970701NN3");
            X509V3CertificateGenerator cert = new X509V3CertificateGenerator();
            cert.SetSerialNumber(new BigInteger(1, Encoding.ASCII.GetBytes(CertificateNumber)));
            cert.SetIssuerDN(name);
            cert.SetSubjectDN(name);
            cert.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            cert.SetNotAfter(DateTime.UtcNow.AddYears(4));
            cert.SetPublicKey(keys.Public);
            cert.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.NonRepudiation));
            byte[] der = cert.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private)).GetEncoded();
            return Tuple.Create(der, (RSA)DotNetUtilities.ToRSA((Org.BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters)keys.Private));
        });

        /// <summary>The stand-in's certificate (DER), to trust its timbres.</summary>
        public static byte[] Certificate { get { return _certificate.Value.Item1; } }

        /// <summary>
        /// Stamps a sealed document, or throws the PAC's refusal for an account without balance.
        /// </summary>
        public static void Stamp(string selloCFD, out string uuid, out DateTime fechaTimbrado, out string selloSAT)
        {
            if (!AccountPaid)
                throw new SoapException("401 - La cuenta no tiene saldo suficiente para timbrar.", SoapException.ClientFaultCode);
            DateTime now = DateTime.Now;
            uuid = Guid.NewGuid().ToString().ToUpperInvariant();
            fechaTimbrado = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
            string cadena = "||1.0|" + uuid + "|" + fechaTimbrado.ToString("yyyy-MM-ddTHH:mm:ss") + "|" + selloCFD + "|" + CertificateNumber + "||";
            selloSAT = Convert.ToBase64String(_certificate.Value.Item2.SignData(Encoding.UTF8.GetBytes(cadena), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
        }
    }
}
