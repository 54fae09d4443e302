/*
 * Copies one entry out of a zip archive into a folder on disk with SharpZipLib, finding it by
 * inner folder and file name and writing it under the bare file name.
 */
using System;
using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;

namespace UtilsExtensions
{
    public static class ZipExtensions
    {
        /// <summary>
        /// Extrae un archivo de un zip (dentro de la carpeta innerFolder del zip, cifrado con password si se da) a la carpeta extractPath.
        /// </summary>
        public static void ExtractFileFromZip(string zipPath, string extractPath, string innerFolder, string fileName, string password, bool overwrite)
        {
            // A missing archive extracts nothing and raises no error.
            if (!File.Exists(zipPath))
                return;
            // Trailing slashes are trimmed, so innerFolder "docs/" with "a.xml" gives
            // "docs/a.xml".
            string entryName = string.IsNullOrEmpty(innerFolder) ? fileName : innerFolder.TrimEnd('/') + "/" + fileName;
            using (ZipFile zip = new ZipFile(zipPath))
            {
                zip.Password = string.IsNullOrEmpty(password) ? null : password;
                // Names match ignoring case; with no match nothing is written.
                ZipEntry entry = zip.Cast<ZipEntry>().FirstOrDefault(e => string.Equals(e.Name, entryName, StringComparison.OrdinalIgnoreCase));
                if (entry != null)
                {
                    Directory.CreateDirectory(extractPath);
                    // Without overwrite, FileMode.CreateNew throws if the target file already
                    // exists.
                    using (Stream input = zip.GetInputStream(entry))
                    using (FileStream output = new FileStream(Path.Combine(extractPath, fileName), overwrite ? FileMode.Create : FileMode.CreateNew))
                        input.CopyTo(output);
                }
            }
        }
    }
}
