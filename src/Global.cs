/*
 * Translates Windows Forms controls and strings through the shared _LanguageMap; while it is null,
 * text stays unchanged.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace FirmwareUpdate
{
    public static class Global
    {
        public static Dictionary<string, string> _LanguageMap = null;
        public static void SetLanguage(Control ctrl)
        {
            if (_LanguageMap != null)
            {
                // Lookup uses the control's Name, not its Text, and children are visited whether
                // or not the parent matched, so one call translates a whole form.
                string name = ctrl.Name;
                if (_LanguageMap.ContainsKey(name))
                {
                    ctrl.Text = _LanguageMap[name];
                }
                foreach (Control cc in ctrl.Controls)
                {
                    SetLanguage(cc);
                }
            }
        }
        public static string GetText(string key, string defval)
        {
            if (_LanguageMap != null && _LanguageMap.ContainsKey(key))
            {
                return _LanguageMap[key];
            }
            else
            {
                return defval;
            }
        }
    }
}
