/*
 * Reads a zip archive held in a byte array and returns the name and uncompressed bytes of each
 * entry, in archive order. For each entry, the loop copies the data in 4 KB chunks into a memory
 * stream of its own, then copies that into an array of exact size. Null or empty input, or an
 * archive with no entries, yields null instead of an empty sequence, so callers must check for
 * null.
 */
using System.Collections.Generic;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace VelneLio.CommonRuntime.IO.Compression
{
    public static class DecompressionHelper
    {
        public static IEnumerable<DecompressedItemInfo> DecompressItems(byte[] input)
        {
            if (input == null || input.Length == 0)
                return null;

            var ret = new List<DecompressedItemInfo>();
            using (var ms = new MemoryStream(input))
            using (var inputStream = new ZipInputStream(ms))
            {
                ZipEntry item;
                // GetNextEntry moves the stream onto the next entry's data, and Read then returns
                // only that entry's bytes until it returns 0.
                while ((item = inputStream.GetNextEntry()) != null)
                {
                    using (var entryStream = new MemoryStream())
                    {
                        var buffer = new byte[4096];
                        while (true)
                        {
                            int nRead = inputStream.Read(buffer, 0, buffer.Length);
                            if (nRead <= 0)
                                break;
                            entryStream.Write(buffer, 0, nRead);
                        }

                        using (var br = new BinaryReader(entryStream))
                        {
                            var data = new byte[entryStream.Length];
                            // Writing left the position at the end, and reading without rewinding
                            // would return nothing.
                            entryStream.Seek(0, SeekOrigin.Begin);
                            br.Read(data, 0, (int)entryStream.Length);

                            var info = new DecompressedItemInfo(data, item.Name);
                            ret.Add(info);
                        }
                    }
                }
            }

            if (ret.Count <= 0)
                return null;

            // The result is a DecompressedItemInfo array exposed as IEnumerable.
            return ret.ToArray();
        }
    }
}
