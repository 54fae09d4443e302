/*
 * Writes text to a file whose path is combined once at construction; each Write replaces the whole
 * file.
 */
using System.IO;

namespace DSLCommon.Utilities
{
    public class FileUtils
    {
        private readonly string _file;

        public FileUtils(string path, string fileName)
        {
            _file = Path.Combine(path, fileName);
        }

        public void Write(string content)
        {
            File.WriteAllText(_file, content);
        }
    }
}
