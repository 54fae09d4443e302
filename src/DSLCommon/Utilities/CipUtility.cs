using System;
using System.Security.Cryptography;
using System.Text;

namespace DSLCommon.Utilities
{
    /// <summary>
    /// Nombres y contenidos del área de descargas del PAC: el nombre publicado es el MD5 (hexadecimal) del
    /// nombre del archivo y el contenido se publica en base64.
    /// </summary>
    public class CipUtility
    {
        public string encode(string fileName)
        {
            using (MD5 md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(fileName))).Replace("-", "").ToLowerInvariant();
        }

        public byte[] decode(byte[] data)
        {
            return Convert.FromBase64String(Encoding.ASCII.GetString(data).Trim());
        }
    }
}
