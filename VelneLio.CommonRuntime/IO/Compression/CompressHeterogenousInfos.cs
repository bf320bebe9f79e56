namespace VelneLio.CommonRuntime.IO.Compression
{
    /// <summary>
    /// The compressing object that raises the events of <see cref="IZipEventSink"/>.
    /// </summary>
    public class CompressHeterogenousInfos
    {
    }
}
