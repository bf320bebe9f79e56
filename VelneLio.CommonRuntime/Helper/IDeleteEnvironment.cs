/*
 * Supplies the folder that DeleteHelper moves non-permanently deleted items into.
 */
using ZetaLongPaths;

namespace VelneLio.CommonRuntime.Helper
{
    public interface IDeleteEnvironment
    {
        ZlpDirectoryInfo DeletedDataFolderPath { get; }
    }
}
