/*
 * Registers the TaskbarButtonCreated window message on first read and caches its identifier, so
 * incoming messages can be compared against it.
 */
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;

namespace VelneLio.WindowsClient.Code.UI
{
  #region P/Invoke declarations

  internal static class UnsafeNativeMethods
  {
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern uint RegisterWindowMessage(string lpString);

    private static uint _taskbarButtonCreatedMessage;

    public static uint WM_TaskbarButtonCreated
    {
      get
      {
        // Zero means not yet registered; a failed registration also returns zero, so it is retried
        // on the next read.
        if (_taskbarButtonCreatedMessage == 0)
        {
          _taskbarButtonCreatedMessage = RegisterWindowMessage("TaskbarButtonCreated");
        }
        
        return _taskbarButtonCreatedMessage;
      }
    }
  }

  #endregion
}
