/*
 * A settable string key and value pair, both null until assigned.
 */
namespace VelneLio.SharedClientRuntime.UploadModels
{
    public sealed class UploadValue
    {
        public string Key
        {
            get;
            set;
        }
        public string Value
        {
            get;
            set;
        }
    }
}
