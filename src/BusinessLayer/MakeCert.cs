using System.IO;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace BusinessLayer
{
    public class MakeCert
    {
        /// <summary>
        /// PFX (PKCS#12, 3DES, protegido con la contraseña de la llave) a partir del certificado (DER) y de la
        /// llave privada PKCS#8 cifrada del SAT.
        /// </summary>
        public static byte[] generatePFX(byte[] cer, byte[] key, string password)
        {
            AsymmetricKeyParameter privateKey = PrivateKeyFactory.DecryptKey(password.ToCharArray(), key);
            X509Certificate certificate = new X509CertificateParser().ReadCertificate(cer);

            Pkcs12Store store = new Pkcs12StoreBuilder()
                .SetKeyAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc)
                .SetCertAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc)
                .Build();
            X509CertificateEntry certEntry = new X509CertificateEntry(certificate);
            store.SetCertificateEntry("certificate", certEntry);
            store.SetKeyEntry("key", new AsymmetricKeyEntry(privateKey), new[] { certEntry });

            using (MemoryStream ms = new MemoryStream())
            {
                store.Save(ms, password.ToCharArray(), new SecureRandom());
                return Pkcs12Utilities.ConvertToDefiniteLength(ms.ToArray(), password.ToCharArray());
            }
        }

        public static void WriteCertificate(string path, byte[] data)
        {
            File.WriteAllBytes(path, data);
        }
    }
}

namespace CFDStamp
{
    /// <summary>
    /// BusinessLayer.MakeCert para quienes lo llaman desde los espacios de nombres CFDStamp.
    /// </summary>
    public class MakeCert : BusinessLayer.MakeCert { }
}
