using System.IO;
using ZetaLongPaths;

namespace VelneLio.ClientLib
{
    public static class FileLengthHelper
    {
        /// <summary>
        /// Throws FileNotFoundException without a path whenever File.Exists is false, which
        /// includes null, invalid or inaccessible paths.
        /// </summary>
        public static long GetFileSize(string filepath)
        {
            if (File.Exists(filepath))
            {
                return new System.IO.FileInfo(filepath).Length;
            }
            throw new FileNotFoundException();
        }
    }
}
