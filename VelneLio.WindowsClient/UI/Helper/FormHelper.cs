using System;
using System.Windows.Forms;

namespace VelneLio.WindowsClient.UI.Helper
{
    public static class FormHelper
    {
        /// <summary>
        /// Calls the action for every control below the given one, at any depth, each parent before
        /// its children; the given control itself is left out.
        /// </summary>
        public static void IterateControls(Control control, Action<Control> action)
        {
            foreach (Control child in control.Controls)
            {
                action(child);
                IterateControls(child, action);
            }
        }
    }
}
