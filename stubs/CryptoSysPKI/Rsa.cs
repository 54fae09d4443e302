// Stand-in for the CryptoSys PKI library (diCrSysPKINet): the raw RSA calls, on .NET's RSA and BouncyCastle.
// A key string is the RSA key as .NET XML. Like the library, a failed call answers an empty key, a negative
// length or an empty array.
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace CryptoSysPKI
{
    public enum HashAlgorithm { Sha1, Md5, Sha256 }

    public static class Rsa
    {
        /// <summary>
        /// Reads an encrypted PKCS#8 private key (a file, or its base64) with its password.
        /// </summary>
        public static StringBuilder ReadEncPrivateKey(string keyFile, string password)
        {
            try
            {
                byte[] data = File.Exists(keyFile) ? File.ReadAllBytes(keyFile) : Convert.FromBase64String(keyFile);
                var key = (RsaPrivateCrtKeyParameters)PrivateKeyFactory.DecryptKey(password.ToCharArray(), data);
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.ImportParameters(DotNetUtilities.ToRSAParameters(key));
                    return new StringBuilder(rsa.ToXmlString(true));
                }
            }
            catch (Exception)
            {
                return new StringBuilder();
            }
        }

        public static StringBuilder GetPublicKeyFromCert(string certFileOrBase64)
        {
            try
            {
                byte[] data = File.Exists(certFileOrBase64) ? File.ReadAllBytes(certFileOrBase64) : Convert.FromBase64String(certFileOrBase64);
                return new StringBuilder(new X509Certificate2(data).PublicKey.Key.ToXmlString(false));
            }
            catch (Exception)
            {
                return new StringBuilder();
            }
        }

        /// <summary>Length of the key's modulus in bytes.</summary>
        public static int KeyBytes(string key)
        {
            RSAParameters p;
            return TryParse(key, false, out p) ? p.Modulus.Length : -1;
        }

        /// <summary>EMSA-PKCS1-v1_5 encoding of the message's digest, keyBytes long.</summary>
        public static byte[] EncodeMsgForSignature(int keyBytes, byte[] message, HashAlgorithm hashAlg)
        {
            byte[] prefix, digest;
            switch (hashAlg)
            {
                case HashAlgorithm.Md5:
                    prefix = new byte[] { 0x30, 0x20, 0x30, 0x0c, 0x06, 0x08, 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x02, 0x05, 0x05, 0x00, 0x04, 0x10 };
                    using (var h = MD5.Create()) digest = h.ComputeHash(message);
                    break;
                case HashAlgorithm.Sha256:
                    prefix = new byte[] { 0x30, 0x31, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00, 0x04, 0x20 };
                    using (var h = SHA256.Create()) digest = h.ComputeHash(message);
                    break;
                default:
                    prefix = new byte[] { 0x30, 0x21, 0x30, 0x09, 0x06, 0x05, 0x2b, 0x0e, 0x03, 0x02, 0x1a, 0x05, 0x00, 0x04, 0x14 };
                    using (var h = SHA1.Create()) digest = h.ComputeHash(message);
                    break;
            }
            int padding = keyBytes - 3 - prefix.Length - digest.Length;
            if (padding < 8)
                return new byte[0];
            return new byte[] { 0x00, 0x01 }.Concat(Enumerable.Repeat((byte)0xff, padding)).Concat(new byte[] { 0x00 })
                .Concat(prefix).Concat(digest).ToArray();
        }

        /// <summary>Raw RSA with the private key: block^d mod n.</summary>
        public static byte[] RawPrivate(byte[] block, string privateKey)
        {
            RSAParameters p;
            return TryParse(privateKey, true, out p) && block.Length > 0 ? Raw(block, p.D, p.Modulus) : new byte[0];
        }

        /// <summary>Raw RSA with the public key: block^e mod n.</summary>
        public static byte[] RawPublic(byte[] block, string publicKey)
        {
            RSAParameters p;
            return TryParse(publicKey, false, out p) && block.Length > 0 ? Raw(block, p.Exponent, p.Modulus) : new byte[0];
        }

        private static bool TryParse(string key, bool includePrivate, out RSAParameters parameters)
        {
            parameters = default(RSAParameters);
            if (string.IsNullOrEmpty(key))
                return false;
            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(key);
                    parameters = rsa.ExportParameters(includePrivate);
                    return true;
                }
            }
            catch (CryptographicException)
            {
                return false;
            }
        }

        private static byte[] Raw(byte[] block, byte[] exponent, byte[] modulus)
        {
            BigInteger result = BigInteger.ModPow(ToBig(block), ToBig(exponent), ToBig(modulus));
            byte[] little = result.ToByteArray();
            byte[] output = new byte[modulus.Length];
            for (int i = 0; i < little.Length && i < output.Length; i++)
                output[output.Length - 1 - i] = little[i];
            return output;
        }

        private static BigInteger ToBig(byte[] bigEndian)
        {
            return new BigInteger(bigEndian.Reverse().Concat(new byte[] { 0 }).ToArray());
        }
    }
}
