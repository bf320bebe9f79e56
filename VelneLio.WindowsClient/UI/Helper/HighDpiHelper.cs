/*
 * Applies a 10 pt Segoe UI font at runtime, either to one auto-sized control or to a form and each
 * control FormHelper.IterateControls visits, switching the form to font-based auto-scaling.
 */
using System.Drawing;
using System.Windows.Forms;

namespace VelneLio.WindowsClient.UI.Helper
{
    public static class HighDpiHelper
    {

        private const int FontSizePt = 10;

        /// <summary>
        /// Each call creates a new Font, and the form overload shares one instance across all its
        /// controls.
        /// </summary>
        private static Font getFont()
        {
            return new Font("Segoe UI",
                FontSizePt,
                 GraphicsUnit.Point);
        }

        public static void ApplyRuntimeFont(Control control)
        {
            control.Font = getFont();

            control.AutoSize = true;
        }

        public static void ApplyRuntimeFont(Form form)
        {
            var font = getFont();
            form.Font = font;

            form.AutoScaleMode = AutoScaleMode.Font;
            form.AutoSize = true;

            FormHelper.IterateControls(form, (c) =>
            {
                c.Font = font;
                // Tool strip items carry their own font, so each is set explicitly, while panels
                // are made auto-sized instead.
                var ts = c as ToolStrip;
                if (ts != null)
                {
                    foreach (var item in ts.Items)
                    {
                        ((ToolStripItem)item).Font = font;
                    }
                }
                else
                {
                    var p = c as Panel;
                    if (p != null)
                        p.AutoSize = true;
                }
            });


        }
    }
}
