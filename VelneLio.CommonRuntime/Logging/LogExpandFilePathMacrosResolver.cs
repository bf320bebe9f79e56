/*
 * Callback shapes for resolving a log file path macro by overwriting the value passed by ref.
 */
namespace VelneLio.CommonRuntime.Logging
{
    public delegate void ExpandFilePathMacrosResolverAction(string macroName, ref string macroValueToReplaceWith);

    public interface IExpandFilePathMacrosResolver
    {
        void Resolve(string macroName, ref string macroValueToReplaceWith);
    }
}
