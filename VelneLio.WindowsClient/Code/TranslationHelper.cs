using System.Collections.Generic;
using System.Resources;
using System.Windows.Forms;
using VelneLio.ApplicationResources;
using VelneLio.CommonRuntime.Translation;
using VelneLio.WindowsClient.UI.App_LocalResources;

namespace VelneLio.WindowsClient.Code {
	/// <summary>
	/// helps translating windows forms to the current application culture
	/// </summary>
	static class TranslationHelper {
		static readonly ResourceManager Manager = new ResourceManager(typeof(VisualResources));

		static string translateFull(string text) {
			if (string.IsNullOrEmpty(text)) {
				return text;
			}
			// The text is used as the resource key; a missing or empty entry gives null so the
			// caller keeps the designer text.
			var rep = Manager.GetString(text);
			if (string.IsNullOrEmpty(rep)) {
				return null;
			}
			// Replacing the whole text with the cleaned resource value just sets text to it.
			text = text.Replace(text, StringTranslator.CleanText(rep));

			text = AppResInformation.ReplacePlaceholders(text);
			return text;
		}

		public static void ReplaceAll(Form form, bool allowTextBoxes) {
			if (form == null) {
				return;
			}
			if (!string.IsNullOrEmpty(form.Text)) {
				// Keys have the form "FormName.this.Text" for the form caption and
				// "FormName.ControlName.Text" for controls.
				var rep = translateFull(form.Name + ".this.Text");
				if (rep != null) {
					form.Text = rep;
				}
			}
			foreach (Control tf in form.Controls) {
				doReplaceAll(form, tf, allowTextBoxes);
			}
		}

		static void doReplaceAll(Control form, Control control, bool allowTextBoxes) {
			doReplaceFlatControl(form, control, allowTextBoxes);

			// Context menu items are not in Controls, so they are walked separately; only
			// ToolStripMenuItem entries are translated, separators and other items are skipped.
			if (control.ContextMenuStrip != null) {
				var toolStripMenuItems = new List<ToolStripMenuItem>();
				// Items are copied to a list first, so changing an item's text does not touch the
				// collection being enumerated.
				foreach (var v in control.ContextMenuStrip.Items) {
					var tsmi = v as ToolStripMenuItem;
					if (tsmi != null) {
						toolStripMenuItems.Add(tsmi);
					}
				}
				foreach (var tsmi in toolStripMenuItems) {
					doReplaceMenu(form, tsmi);
				}
			}
			foreach (Control tf in control.Controls) {
				doReplaceAll(form, tf, allowTextBoxes);
			}
		}

		/// <summary>
		/// replaces the statically displayed text of the given menu item and its children recursive
		/// </summary>
		/// <param name="form"></param>
		/// <param name="menuItem"></param>
		static void doReplaceMenu(Control form, ToolStripDropDownItem menuItem) {
			if (!string.IsNullOrEmpty(menuItem.Text)) {
				var rep = translateFull(form.Name + "." + menuItem.Name + ".Text");
				if (rep != null) {
					menuItem.Text = rep;
				}
			}
			var items = new List<ToolStripMenuItem>();
			foreach (var v in menuItem.DropDownItems) {
				var tsmi = v as ToolStripMenuItem;
				if (tsmi != null) {
					items.Add(tsmi);
				}
			}
			foreach (var i in items) {
				doReplaceMenu(form, i);
			}
		}

		/// <summary>
		/// replaces text if and only if control directly implements the text (e.g. menus are not a subtype of control directly so they are currently not translated)
		/// </summary>
		/// <param name="form"></param>
		/// <param name="control"></param>
		/// <param name="allowTextBoxes">if true, also text boxes are translated</param>
		static void doReplaceFlatControl(Control form, Control control, bool allowTextBoxes) {
			var t = control.GetType();
			// Controls with empty text are skipped, except text boxes, combo boxes and rich text
			// boxes when allowTextBoxes is set; without it those three types are never changed.
			if (!string.IsNullOrEmpty(control.Text) || (allowTextBoxes && (t == typeof(TextBox) || t == typeof(ComboBox) || t == typeof(RichTextBox)))) {
				if (allowTextBoxes || (t != typeof(TextBox) && t != typeof(ComboBox) && t != typeof(RichTextBox))) {
					// TrimStart drops the leading dot when the form has no name, giving
					// "ControlName.Text".
					var rep =
						translateFull((form.Name + "." + control.Name + ".Text").TrimStart(new[] {
							'.'
						}));
					if (rep != null)
						control.Text = rep;
				}
			}
		}
	}
}
