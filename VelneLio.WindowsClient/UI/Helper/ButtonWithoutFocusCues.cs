/*
 * Button that never draws the dotted focus rectangle, since ShowFocusCues always returns false.
 */
using System.Windows.Forms;

namespace VelneLio.WindowsClient.UI.Helper
{

    public sealed class ButtonWithoutFocusCues : Button
    {

        protected override bool ShowFocusCues
        {
            get
            {
                return false;
            }
        }

    }
}
