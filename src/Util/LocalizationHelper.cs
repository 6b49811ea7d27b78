/*
 * Replaces the Chinese designer texts with English ones when the culture is English, and leaves
 * them as they are for any other language. SetFormText starts at the form and falls back to the
 * current UI culture. SetControlText walks the controls recursively, and ToolStrip items,
 * including drop-down items, are walked separately because they are not child controls. Each text
 * comes from the English resource by key. A missing key keeps the designer text.
 */
using System.Globalization;
using System.Resources;
using System.Threading;
using System.Windows.Forms;

namespace EvdeZa.Util
{
    /// <summary>
    /// The designer texts are Chinese; for an English culture they come from the English strings resource,
    /// under the key "Prefix.ControlName" (the form's own title under its name).
    /// </summary>
    public static class LocalizationHelper
    {
        private static readonly ResourceManager _english = new ResourceManager("EvdeZa.Util.English", typeof(LocalizationHelper).Assembly);

        public static void SetControlText(string prefix, Control control, CultureInfo culture)
        {
            if (culture.TwoLetterISOLanguageName != "en")
            {
                return;
            }
            // Every descendant uses the form's name as its prefix, not the path of its parents. So
            // a label lblState anywhere on MainForm is looked up as "MainForm.lblState", and
            // control names must be unique within a form.
            SetText(prefix == control.Name ? prefix : prefix + "." + control.Name, text => control.Text = text);
            foreach (Control child in control.Controls)
            {
                SetControlText(prefix, child, culture);
            }
            if (control is ToolStrip toolStrip)
            {
                // Items are walked here because ToolStrip items do not appear in Controls.
                SetItemsText(prefix, toolStrip.Items);
            }
        }

        public static void SetFormText(Form form, CultureInfo culture)
        {
            SetControlText(form.Name, form, culture ?? Thread.CurrentThread.CurrentUICulture);
        }

        private static void SetItemsText(string prefix, ToolStripItemCollection items)
        {
            foreach (ToolStripItem item in items)
            {
                SetText(prefix + "." + item.Name, text => item.Text = text);
                if (item is ToolStripDropDownItem dropDownItem)
                {
                    SetItemsText(prefix, dropDownItem.DropDownItems);
                }
            }
        }

        private static void SetText(string key, System.Action<string> set)
        {
            // With InvariantCulture the neutral resources are read; a missing key returns null and
            // leaves the text unchanged.
            var text = _english.GetString(key, CultureInfo.InvariantCulture);
            if (text != null)
            {
                set(text);
            }
        }
    }
}
