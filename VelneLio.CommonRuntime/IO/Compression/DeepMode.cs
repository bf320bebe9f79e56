namespace VelneLio.CommonRuntime.IO.Compression
{
    /// <summary>
    /// Defines the traversal depth when recursing a folder hierarchy.
    /// </summary>
    public enum DeepMode
    {
        /// <summary>
        /// Traverses the full folder hierarchy.
        /// </summary>
        Deep,

        /// <summary>
        /// Shallow traversal of folders (sub-folders not recursed).
        /// </summary>
        Shallow
    }

    /// <summary>
    /// Specifies how the paths should be saved in the zip file.
    /// </summary>
    public enum PathSaveMode
    {
        /// <summary>
        /// Only save the name of the directory being archived.
        /// </summary>
        None,

        /// <summary>
        /// Relative paths should be included.
        /// </summary>
        Relative,

        /// <summary>
        /// Complete, absolute paths should be included.
        /// </summary>
        Absolute
    }

    /// <summary>
    /// Indicates the Cancelable progress mode (i.e. the ability for the client of the library to terminate
    /// a lengthy add/extraction operation.
    /// </summary>
    public enum CancelMode
    {
        /// <summary>
        /// Continue with the extraction/add operation.
        /// </summary>
        Continue,

        /// <summary>
        /// Cancel the extraction/add operation.
        /// </summary>
        Cancel
    }
}
