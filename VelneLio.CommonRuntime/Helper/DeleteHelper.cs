/*
 * Deletes a file or folder, either for good or by moving it into the folder named by the injected
 * IDeleteEnvironment, and writes the reason to Trace before acting. Each method first picks its
 * mode: with no environment there is no folder to move into, so the delete becomes permanent
 * whatever the caller asked. A moved item gets a new name built from its original name, a fresh
 * GUID and ".deleted", so moving the same name twice does not collide.
 */
using System;
using System.Diagnostics;
using System.IO;
using ZetaLongPaths;

namespace VelneLio.CommonRuntime.Helper
{
    public class DeleteHelper
    {
        /// <summary>
        /// May be null; both delete methods then fall back to permanent deletion.
        /// </summary>
        private readonly IDeleteEnvironment _environment;

        public DeleteHelper(IDeleteEnvironment environment)
        {
            _environment = environment;
        }

        public void DeleteFile(string filePath, string reasonToLog, bool deletePermanently)
        {
            var env = _environment;
            if (env == null)
                deletePermanently = true;

            if (deletePermanently)
            {
                Trace.WriteLine("[DELETE] About to permanently delete file '" + filePath + "' because of reason: " + reasonToLog);
                ZlpSafeFileOperations.SafeDeleteFile(filePath);
                return;
            }

            // Example: "report.txt" becomes "report.txt.<new guid>.deleted" inside the
            // deleted-data folder.
            var destFilePath = ZlpPathHelper.Combine(env.DeletedDataFolderPath.FullName, string.Format("{0}.{1}.deleted", ZlpPathHelper.GetFileNameFromFilePath(filePath),
                Guid.NewGuid()));

            Trace.WriteLine("[DELETE] About to non-permanently delete file '" + filePath + "' by moving to '" + destFilePath + "' because of reason: " + reasonToLog);

            ZlpSafeFileOperations.SafeMoveFile(filePath, destFilePath);
        }

        public void DeleteFolder(string folderPath, string reasonToLog, bool deletePermanently)
        {
            var env = _environment;
            if (env == null)
                deletePermanently = true;

            if (deletePermanently)
            {
                Trace.WriteLine("About to permanently delete folder '" + folderPath + "' because of reason: " + reasonToLog);
                ZlpSafeFileOperations.SafeDeleteDirectory(folderPath);
                return;
            }

            var destFolderPath = ZlpPathHelper.Combine(env.DeletedDataFolderPath.FullName, string.Format("{0}.{1}.deleted", ZlpPathHelper.GetFileNameFromFilePath(folderPath),
                Guid.NewGuid()));

            Trace.WriteLine("About to non-permanently delete file '" + folderPath + "' by moving to '" + destFolderPath + "' because of reason: " + reasonToLog);
            
            // Only an IOException is caught here, and it is just traced, so the caller is not told
            // that the folder stayed where it was; other exceptions still propagate.
            try
            {
                Directory.Move(folderPath, destFolderPath);
            }
            catch (IOException ex)
            {
                Trace.TraceWarning("Ignoring IOException while delete file '" + folderPath + "'. " + ex.Message);
            }
        }
    }
}
