// Stand-in for the outside long-path file library (ZetaLongPaths namespace), which no registry
// serves. It holds only the members that this code base calls and does their work with
// System.IO, which has no path length limit under Mono on Linux.
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32.SafeHandles;

namespace ZetaLongPaths
{
    public static class Native
    {
        public enum CreationDisposition
        {
            OpenExisting = 3
        }

        public enum FileAccess : uint
        {
            GenericRead = 0x80000000
        }

        public enum FileShare
        {
            Read = 1
        }
    }

    public static class ZlpPathHelper
    {
        public static string GetFileNameFromFilePath(string filePath)
        {
            return Path.GetFileName(filePath);
        }

        public static string Combine(string path1, string path2)
        {
            return Path.Combine(path1, path2);
        }
    }

    public static class ZlpIOHelper
    {
        /// <summary>
        /// Opens the file and hands the caller a new handle that owns it, so that disposing that
        /// handle closes the file (under Mono the stream's own handle does not own it). The stream
        /// that opened it is kept from finalizing, so it never closes the file. The enums hold
        /// only the values that callers pass: open an existing file for reading.
        /// </summary>
        public static SafeFileHandle CreateFileHandle(string filePath,
            Native.CreationDisposition creationDisposition,
            Native.FileAccess fileAccess,
            Native.FileShare fileShare,
            bool useBackupSemantics)
        {
            var stream = new FileStream(filePath, FileMode.Open, System.IO.FileAccess.Read,
                (System.IO.FileShare)fileShare);
            GC.SuppressFinalize(stream);
            return new SafeFileHandle(stream.SafeFileHandle.DangerousGetHandle(), true);
        }
    }

    /// <summary>
    /// Deletes and moves that do nothing for a missing source and trace a failure instead of
    /// throwing it.
    /// </summary>
    public static class ZlpSafeFileOperations
    {
        public static void SafeDeleteFile(string filePath)
        {
            safe(filePath, () =>
            {
                if (File.Exists(filePath))
                {
                    File.SetAttributes(filePath, FileAttributes.Normal);
                    File.Delete(filePath);
                }
            });
        }

        public static void SafeMoveFile(string sourcePath, string dstFilePath)
        {
            safe(sourcePath, () =>
            {
                if (File.Exists(sourcePath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(dstFilePath));
                    File.Move(sourcePath, dstFilePath);
                }
            });
        }

        public static void SafeDeleteDirectory(string folderPath)
        {
            safe(folderPath, () =>
            {
                if (Directory.Exists(folderPath))
                {
                    Directory.Delete(folderPath, true);
                }
            });
        }

        private static void safe(string path, Action action)
        {
            try
            {
                action();
            }
            catch (Exception x) when (x is IOException || x is UnauthorizedAccessException)
            {
                Trace.TraceWarning("Ignoring error on '" + path + "': " + x.Message);
            }
        }
    }

    public class ZlpDirectoryInfo
    {
        public ZlpDirectoryInfo(string path)
        {
            FullName = Path.GetFullPath(path);
        }

        public string FullName { get; }
    }

    public static class StringExtensionMethods
    {
        public static bool EqualsNoCase(this string one, string two)
        {
            return string.Equals(one, two, StringComparison.OrdinalIgnoreCase);
        }

        public static bool StartsWithNoCase(this string text, string start)
        {
            return text != null && start != null && text.StartsWith(start, StringComparison.OrdinalIgnoreCase);
        }
    }
}
