/*
 * Multiline read-only text box that shows a vertical scrollbar only when its measured text no
 * longer fits, rechecking whenever the text or client size changes.
 */
using System;
using System.Windows.Forms;

namespace VelneLio.WindowsClient.UI.Helper
{
    public class HideScrollbarsTextBox : TextBox
    {

        private bool _scrollbars;

        private void checkForScrollbars()
        {
            if (this.Multiline && this.ReadOnly)
            {

                // Subtracted from both the width and the height; for example, a Fixed3D box 200
                // pixels wide wraps text at 186.
                int borders =
                    this.BorderStyle == BorderStyle.Fixed3D ? 14
                    : this.BorderStyle == BorderStyle.FixedSingle ? 10
                    : 0; // Properly handle BorderStyle.None

                using (var g = CreateGraphics())
                {
                    var size = g.MeasureString(this.Text, this.Font, this.Bounds.Width - borders);
                    // Adds one line's height for a trailing newline, so that the empty last line
                    // counts toward the fit.
                    if (this.Text.EndsWith(Environment.NewLine))
                        size.Height += g.MeasureString("A", this.Font).Height;

                    bool over = Math.Ceiling(size.Height) >= this.Bounds.Height - borders;
                    // ScrollBars is set only when the state flips, so repeated checks leave the
                    // control untouched.
                    if (over != _scrollbars)
                    {
                        _scrollbars = over;
                        this.ScrollBars = over ? ScrollBars.Vertical : ScrollBars.None;
                    }
                }
            }
        }

        protected override void OnTextChanged(System.EventArgs e)
        {
            checkForScrollbars();
            base.OnTextChanged(e);
        }

        protected override void OnClientSizeChanged(System.EventArgs e)
        {
            checkForScrollbars();
            base.OnClientSizeChanged(e);
        }

    }
}
