using System;

namespace VelneLio.CommonRuntime.IO.Compression
{
    /// <summary>
    /// Provides the ability to query the cancelation status of an in-process works item.
    /// </summary>
    public interface ICancelableProgress
    {
        /// <summary>
        /// Provides ability to cancel a works item (i.e. an add or extraction).
        /// </summary>
        /// <param name="sender">The in-process object.</param>
        /// <param name="args">The arguments associated to the progress event.</param>
        /// <returns>The status of the cancelable operation.</returns>
        CancelMode OnProgress(object sender, EventArgs args);
    }

    /// <summary>
    /// Macro delegate to simplify querying of cancel status on in-process operation.
    /// </summary>
    /// <param name="userState">The state of the in-process operation.</param>
    /// <returns>Returns whether the in-process operation should continue or be canceled.</returns>
    public delegate CancelMode Cancelable(object userState);

    /// <summary>
    /// Provides a way to alert the client en route to the zip event.  If the event returns
    /// false, that item will not be operated on.
    /// </summary>
    public interface IZipEventSink
    {
        /// <summary>
        /// Invoked when a in-process add event is about to take place.
        /// </summary>
        /// <param name="sender">The in-process object.</param>
        /// <param name="filePathToAdd">The file that is about to be added.</param>
        /// <returns>Returns true when the add operation should proceed for that item, false when it should 
        /// be ignored.</returns>
        bool OnBeforeAddFile(CompressHeterogenousInfos sender, string filePathToAdd);

        /// <summary>
        /// Invoked when a folder is about to be entered.
        /// </summary>
        /// <param name="sender">The in-process object.</param>
        /// <param name="folderPathToEnter">The folder that is about to be entered.</param>
        /// <returns>Returns true when the folder should be entered, false when it should 
        /// be ignored.</returns>
        bool OnBeforeEnterFolder(CompressHeterogenousInfos sender, string folderPathToEnter);
    }
}
