/*
 * Carries a single string identifier and nothing else; it is null until set.
 */
namespace VelneLio.SharedClientRuntime.UploadModels
{
    public sealed class UploadTransferConfigurationResult
    {
        public string UniqueID { get; set; }
    }
}
