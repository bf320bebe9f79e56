/*
 * Holds one decompressed item as its raw bytes and a file name, exposes the bytes as UTF-8 text,
 * and writes them to disk. SaveToFile creates any missing folder and replaces an existing file
 * instead of appending to it.
 */
using System.IO;
using System.Text;

namespace VelneLio.CommonRuntime.IO.Compression
{
    public class DecompressedItemInfo
    {
        #region Constructors and Destructors

        public DecompressedItemInfo(byte[] decompressedBytes, string fileName)
        {
            DecompressedBytes = decompressedBytes;
            FileName = fileName;
        }

        #endregion

        #region Public Properties

        public byte[] DecompressedBytes { get; }

        /// <summary>
        /// The text is decoded again on every access, and bytes that are not valid UTF-8 come out
        /// as replacement characters.
        /// </summary>
        public string DecompressedString => Encoding.UTF8.GetString(DecompressedBytes);

        public string FileName { get; }

        #endregion

        #region Public Methods

        public void SaveToFile(string filePath)
        {
            var folderPath = Path.GetDirectoryName(filePath);

            if (folderPath != null && !Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }

            // FileMode.CreateNew below throws if the file already exists, so any old file is
            // deleted first.
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }

            using (var fileStream = new FileStream(filePath, FileMode.CreateNew, FileAccess.Write))
            using (var binWriter = new BinaryWriter(fileStream))
            {
                binWriter.Write(DecompressedBytes);
            }
        }

        #endregion

        #region Overrides

        public override string ToString()
        {
            return FileName;
        }

        #endregion
    }
}
