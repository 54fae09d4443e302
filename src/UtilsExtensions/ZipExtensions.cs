using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace UtilsExtensions
{
    public static class ZipExtensions
    {
        /// <summary>
        /// Extrae un archivo de un zip (dentro de la carpeta innerFolder del zip) a la carpeta extractPath.
        /// </summary>
        public static void ExtractFileFromZip(string zipPath, string extractPath, string innerFolder, string fileName, string password, bool overwrite)
        {
            if (!File.Exists(zipPath))
                return;
            string entryName = string.IsNullOrEmpty(innerFolder) ? fileName : innerFolder.TrimEnd('/') + "/" + fileName;
            using (ZipArchive zip = ZipFile.OpenRead(zipPath))
            {
                ZipArchiveEntry entry = zip.Entries.FirstOrDefault(e => string.Equals(e.FullName, entryName, StringComparison.OrdinalIgnoreCase));
                if (entry != null)
                {
                    Directory.CreateDirectory(extractPath);
                    entry.ExtractToFile(Path.Combine(extractPath, fileName), overwrite);
                }
            }
        }
    }
}
