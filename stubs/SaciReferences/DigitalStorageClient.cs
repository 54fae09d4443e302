// Stand-in for the DigitalStorage server's client (SaciReferences.DigitalStorageServices): the public-certificate
// repository and the list indexes, kept in the folder named by the setting
// DigitalStorage/AppSettings/DigitalStorageServicePath.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using SaciReferences.ConfigurationServices;

namespace SaciReferences.DigitalStorageServices
{
    public enum CertificateInfoActualCSDStatus { Desconocido, Activo, Caducado, Revocado }

    public enum CertificateSATType { Desconocido, CSD, FIEL }

    public enum SearcherParamType { Payload, MetadataIgual }

    public enum TagType { Text, Object }

    public class IndexTag
    {
        public TagType type { get; set; }
        public string text { get; set; }
        public string guid { get; set; }
        public string index { get; set; }
    }

    public class IndexMetadata
    {
        public string alias { get; set; }
        public string guid { get; set; }
    }

    public class CertificateInfo
    {
        public CertificateInfoActualCSDStatus ActualCSDStatus { get; set; }
        public string IssuerName { get; set; }
        public bool IsTestingCertificate { get; set; }
        public DateTime NotAfter { get; set; }
        public DateTime NotBefore { get; set; }
        public string SerialNumber { get; set; }
        public string SubjectName { get; set; }
    }

    public class CertificadoPublico
    {
        public CertificateInfo CertificateInf { get; set; }
        public CertificateSATType CertificateSATType { get; set; }
        public string LlavePublica { get; set; }
        public string Version { get; set; }
    }

    public class ValidatePublicCerResponse
    {
        public CertificadoPublico CertificadoPublico { get; set; }
        public bool isInDSLPublicCertificate { get; set; }
    }

    public class DigitalStorageClient
    {
        private static string Root
        {
            get { return Path.GetFullPath(new ConfigurationClient().GetValue("DigitalStorage", "AppSettings", "DigitalStorageServicePath")); }
        }

        private static string CertificatesFolder
        {
            get { return Directory.CreateDirectory(Path.Combine(Root, "PublicCertificates")).FullName; }
        }

        private static string IndexFolder(string indexName)
        {
            return Directory.CreateDirectory(Path.Combine(Root, "Indexes", indexName)).FullName;
        }

        #region Public certificates
        public CertificadoPublico SearchPublicCertificateBySerie(string serial)
        {
            string file = Path.Combine(CertificatesFolder, serial + ".cer");
            return File.Exists(file) ? Read(File.ReadAllBytes(file)) : null;
        }

        public void SetPublicCertificate(string cerBase64)
        {
            byte[] cer = Convert.FromBase64String(cerBase64);
            File.WriteAllBytes(Path.Combine(CertificatesFolder, Read(cer).CertificateInf.SerialNumber + ".cer"), cer);
        }

        public ValidatePublicCerResponse ValidatePublicCertificate(string cerBase64)
        {
            CertificadoPublico cer = Read(Convert.FromBase64String(cerBase64));
            return new ValidatePublicCerResponse
            {
                CertificadoPublico = cer,
                isInDSLPublicCertificate = File.Exists(Path.Combine(CertificatesFolder, cer.CertificateInf.SerialNumber + ".cer"))
            };
        }

        /// <summary>
        /// Reads a certificate: SAT serial number (its serial's bytes are ASCII digits), dates, subject, issuer, whether
        /// a test authority issued it, CSD (signature only) or FIEL (also key/data encipherment), and its status in the CSD list.
        /// </summary>
        private CertificadoPublico Read(byte[] cer)
        {
            X509Certificate2 x509;
            try
            {
                x509 = new X509Certificate2(cer);
            }
            catch (Exception ex)
            {
                throw new Exception("160408 - El certificado no es válido: " + ex.Message);
            }
            StringBuilder serial = new StringBuilder();
            for (int i = 0; i + 1 < x509.SerialNumber.Length; i += 2)
                serial.Append((char)Convert.ToByte(x509.SerialNumber.Substring(i, 2), 16));

            X509KeyUsageExtension usage = x509.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
            CertificateSATType type = CertificateSATType.Desconocido;
            if (usage != null && (usage.KeyUsages & (X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation)) != 0)
                type = (usage.KeyUsages & (X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DataEncipherment | X509KeyUsageFlags.KeyAgreement)) != 0
                    ? CertificateSATType.FIEL : CertificateSATType.CSD;

            CertificateInfoActualCSDStatus status = CertificateInfoActualCSDStatus.Desconocido;
            string[] line = SearchTextDocument("CSD", serial.ToString(), SearcherParamType.MetadataIgual);
            if (line.Length > 0)
            {
                string letter = line[0].Split('|').Last();
                status = Enum.GetValues(typeof(CertificateInfoActualCSDStatus)).Cast<CertificateInfoActualCSDStatus>()
                    .FirstOrDefault(s => letter.Length > 0 && s.ToString().StartsWith(letter));
            }

            return new CertificadoPublico
            {
                LlavePublica = Convert.ToBase64String(x509.RawData),
                Version = x509.Version.ToString(),
                CertificateSATType = type,
                CertificateInf = new CertificateInfo
                {
                    SerialNumber = serial.ToString(),
                    NotBefore = x509.NotBefore,
                    NotAfter = x509.NotAfter,
                    SubjectName = x509.SubjectName.Name,
                    IssuerName = x509.IssuerName.Name,
                    IsTestingCertificate = x509.IssuerName.Name.IndexOf("prueba", StringComparison.OrdinalIgnoreCase) >= 0,
                    ActualCSDStatus = status
                }
            };
        }
        #endregion

        #region List indexes
        /// <summary>
        /// Indexes a list file: its lines become the index's document.
        /// </summary>
        public void IndexDocument(string indexName, string filePath)
        {
            File.Copy(filePath, Path.Combine(IndexFolder(indexName), "document.txt"), true);
        }

        public IndexTag[] GetTagsIndex(string indexName)
        {
            return Load<IndexTag[]>(Path.Combine(IndexFolder(indexName), "tags.xml")) ?? new IndexTag[0];
        }

        /// <summary>
        /// Adds the tag to its index, or replaces the tag with the same guid.
        /// </summary>
        public void SetTagIndex(IndexTag tag)
        {
            string file = Path.Combine(IndexFolder(tag.index), "tags.xml");
            Save(file, GetTagsIndex(tag.index).Where(t => t.guid != tag.guid).Concat(new[] { tag }).ToArray());
        }

        public void SetMetadataIndex(IndexMetadata metadata)
        {
            Save(Path.Combine(IndexFolder(metadata.guid), "metadata.xml"), metadata);
        }

        public IndexMetadata GetMetadataIndex(string indexName)
        {
            return Load<IndexMetadata>(Path.Combine(IndexFolder(indexName), "metadata.xml"));
        }

        private static T Load<T>(string file) where T : class
        {
            if (!File.Exists(file))
                return null;
            using (Stream stream = File.OpenRead(file))
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
        }

        private static void Save<T>(string file, T value)
        {
            using (Stream stream = File.Create(file))
                new XmlSerializer(typeof(T)).Serialize(stream, value);
        }

        /// <summary>
        /// Lines of the index's document: MetadataIgual, a line with a field equal to the expression; Payload, a line
        /// that starts with the expression, where * stands for any text, up to the end of a field.
        /// </summary>
        public string[] SearchTextDocument(string indexName, string expression, SearcherParamType type)
        {
            string file = Path.Combine(IndexFolder(indexName), "document.txt");
            if (!File.Exists(file))
                return new string[0];
            IEnumerable<string> lines = File.ReadLines(file);
            if (type == SearcherParamType.MetadataIgual)
                return lines.Where(l => l.Split('|').Any(f => f.Trim() == expression)).ToArray();
            Regex regex = new Regex("^" + string.Join(".*", expression.Split('*').Select(Regex.Escape)) + @"(\||$)");
            return lines.Where(l => regex.IsMatch(l)).ToArray();
        }
        #endregion
    }
}
